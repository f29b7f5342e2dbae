/*
 * Maps one app session record to JSON with short keys: "V" and "DT" for the version and date, and
 * "1" to "8" for the other fields. The date is written through the project's own converter.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using Newtonsoft.Json;

// ReSharper disable InconsistentNaming
namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Dataclass
{
    /// <summary>
    ///     JSON class for the appsession data.
    /// </summary>
    public class AppSessionJson
    {
        [JsonProperty("V")]
        public string Version { get; set; }

        [JsonProperty("DT")]
        [JsonConverter(typeof(TouchpointAnalyticsClientDateTimeConverter))]
        public DateTime Date { get; set; }

        /// <summary>
        /// The numeric keys are what appears in the JSON, so renaming a property is harmless, while
        /// changing a key changes the format readers expect.
        /// </summary>
        [JsonProperty("1")]
        public string ApplicationName { get; set; }

        [JsonProperty("2")]
        public string ApplicationVersion { get; set; }

        [JsonProperty("3")]
        public string SessionId { get; set; }

        [JsonProperty("4")]
        public int SessionDuration { get; set; }

        [JsonProperty("5")]
        public string UserID { get; set; }

        [JsonProperty("6")]
        public string OperatingSystemName { get; set; }

        [JsonProperty("7")]
        public string TestFlag { get; set; }

        [JsonProperty("8")]
        public string initiated { get; set; }
    }
}
// ReSharper restore InconsistentNaming
