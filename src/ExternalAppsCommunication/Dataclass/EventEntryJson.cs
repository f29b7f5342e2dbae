/*
 * Pairs one app session with its data under "appsession" and "data"; the data is a list of maps
 * from a name to a map of string keys and string values.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

// ReSharper disable InconsistentNaming
namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Dataclass
{
    public class EventEntryJson
    {
        [JsonProperty("appsession")]
        public AppSessionJson AppSession { get; set; }

        [JsonProperty("data")]
        public List<Dictionary<string, Dictionary<string, string>>> data { get; set; }
    }
}
// ReSharper restore InconsistentNaming
