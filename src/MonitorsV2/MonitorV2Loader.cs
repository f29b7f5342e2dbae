/*
 * Configures the generic DynamicTypeLoader for IMonitor types. The whitelist and blacklist are
 * read from TestingProperties.Instance on every access, and the search directory is the base
 * executable path and the default provider folder joined with a backslash.
 */
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    class MonitorV2Loader : DynamicTypeLoader<IMonitor>
    {
        protected override List<string> Whitelist
        {
            get { return TestingProperties.Instance.ProviderWhitelist; }
        }

        protected override List<string> Blacklist
        {
            get { return TestingProperties.Instance.ProviderBlacklist; }
        }

        protected override string SearchDirectory
        {
            get { return string.Format(@"{0}\{1}", TouchpointAnalyticsClientConstants.BaseExecutablePath,  TouchpointAnalyticsClientConstants.DefaultProviderFolder); }
        }
    }
}
