/*
 * Kinds of provider data query; Default is the zero value.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Enums
{
    public enum ProviderDataQueryType
    {
        Default = 0,
        WindowsDefender = 1
    }
}
