/*
 * JSON shape of the local configuration file: the local-configuration.enabled flag and the
 * configuration.overrides list, which starts empty so lookups work before any override exists.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration.LocalConfiguration
{
    public class LocalConfigurationProperties
    {
        [JsonProperty("local-configuration.enabled")]
        public bool LocalConfigurationEnabled { get; set; }

        [JsonProperty("configuration.overrides")]
        public List<ConfigurationOverride> ConfigurationOverrides { get; internal set; } = new List<ConfigurationOverride>();
    }
}
