/*
 * JSON model for one manufacturer entry, using one-letter keys, with a list of status records.
 * Equality is decided by library path and version only.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    public class GraphicManufacturerInfo
    {
        [JsonProperty("id")]
        public string ManufacturerID { get; set; }

        [JsonProperty("n")]
        public string ManufacturerName { get; set; }

        [JsonProperty("p")]
        public string DllPath { get; set; }

        [JsonProperty("v")]
        public string Version { get; set; }

        [JsonProperty("d")]
        public bool DataUsingWMI { get; set; }

        [JsonProperty("b")]
        public bool BinaryUpdated { get; set; }

        [JsonProperty("m")]
        public IList<WorkingStatusInfo> ManufacturerStatusInfo { get; set; }

        /// <summary>
        /// This overload doesn't override object.Equals or GetHashCode, so ==, dictionaries and the
        /// non-generic Equals still use reference equality.
        /// </summary>
        public bool Equals(GraphicManufacturerInfo obj)
        {
            return obj != null && DllPath == obj.DllPath && Version == obj.Version;
        }
    }
}
