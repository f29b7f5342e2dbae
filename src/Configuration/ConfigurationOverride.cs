using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    /// <summary>
    /// Local configuration file used to override Touchpoint Analytics 
    /// cloud configuration values.
    /// </summary>
    public class ConfigurationOverride
    {
        /// <summary>
        /// Gets or sets the name of the configuration property to override.
        /// </summary>
        [JsonProperty("configuration")]
        public string Configuration { get; set; }

        /// <summary>
        /// Gets or sets the value of the configuration. Should be a simple type. 
        /// Complex types are not supported yet.
        /// </summary>
        [JsonProperty("value")]
        public object Value { get; set; }
    }
}
