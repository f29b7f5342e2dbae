using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Dataclass
{
    /// <summary>
    ///     JSON class for the events sent by external applications.
    /// </summary>
    public class ExternalAppsDataclassJson
    {
        /// <summary>
        /// This is the top-level "events" array; a payload without it deserializes with this left
        /// null.
        /// </summary>
        [JsonProperty("events")]
        public EventEntryJson[] events { get; set; }
    }
}
