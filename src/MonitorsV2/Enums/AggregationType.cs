/*
 * Internal choice of time alignment: none, on the hour, or on the half hour, with NotAligned as
 * default 0.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Enums
{
    internal enum AggregationType
    {
        NotAligned,
        Hour,
        HalfHour
    }
}
