/*
 * JSON-bound settings for one data collector: an interval read through a custom TimeSpan
 * converter, an on/off flag, and the list of allowed providers.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using Newtonsoft.Json;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    internal sealed class DataCollectorConfiguration
    {
        [JsonProperty("elapsedTime")]
        [JsonConverter(typeof(TouchpointAnalyticsClientTimeSpanConverter))]
        public TimeSpan ElapsedTime { get; set; }

        [JsonProperty("enable")]
        public bool Enable { get; set; }

        /// <summary>
        /// StringDataCasing.ToLower is passed to the converter. The empty-array default keeps the
        /// list non-null when "pAllowed" is absent.
        /// </summary>
        [JsonProperty("pAllowed")]
        [JsonConverter(typeof(TouchpointAnalyticsClientSringArrayConverter), StringDataCasing.ToLower)]
        public string[] ProviderAllowed { get; set; } = new string[] { };
    }
}
