/*
 * Shape of the dataclass registration JSON: name, id, version and a fields array. The JSON id is
 * read into Key. Json.NET fills these internal members because each carries JsonProperty.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Metadata
{

    internal class ExternalAppsDataClassJsonMetadata
    {
        [JsonProperty("name")]
        internal string Name { get; set; }
        [JsonProperty("id")]
        internal string Key { get; set; }
        [JsonProperty("version")]
        internal string Version { get; set; }
        [JsonProperty("fields")]
        internal List<ExternalAppsJsonFieldMetadata> Fields { get; set; }
    }
}
