/*
 * Internal two-way choice between aggregation and event monitor groups; Aggregation is the default
 * value 0.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Enums
{
    internal enum MonitorGroupType
    {
        Aggregation,
        Event
    }
}
