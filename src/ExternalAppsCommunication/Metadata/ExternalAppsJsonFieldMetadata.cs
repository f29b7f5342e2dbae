/*
 * One element of a registration's fields array. It holds an id, a name, a type string and a
 * nullable flag, and the flag reads as false when the JSON omits it.
 */
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Metadata
{

    internal class ExternalAppsJsonFieldMetadata
    {
        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }


        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("nullable")]
        public bool Nullable { get; set; }
    }
}
