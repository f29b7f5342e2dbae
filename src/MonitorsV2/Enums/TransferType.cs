/*
 * Internal two-way choice between synched and random transfer; Synched is the default value 0.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Enums
{
    internal enum TransferType
    {
        Synched,
        Random
    }
}
