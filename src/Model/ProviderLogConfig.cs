/*
 * Provider event-log settings read from JSON. Each list is converted by
 * WinEventConfigJsonConverter, and each keeps its initializer when its key is absent: severity
 * Error, codes 0 to int.MaxValue, allow "*", and deny empty.
 */
using Newtonsoft.Json;
using System.Diagnostics;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    /// <inheritdoc />
    /// <summary>
    /// Windows provider configuration
    /// </summary>
    internal class ProviderLogConfig : AbstractLogConfig
    {
        /// <summary>
        /// Without a name, the key is "Name". The attribute lets Json.NET use the internal setter.
        /// </summary>
        [JsonProperty]
        public override string Name { get; internal set; }

        [JsonProperty("eChannel")]
        public override string EChannel { get; internal set; }

        /// <summary>
        /// An enum's GetHashCode is based on its underlying value, so this default holds Error's
        /// code, 1.
        /// </summary>
        [JsonProperty("eSeverity")]
        [JsonConverter(typeof(Json.WinEventConfigJsonConverter<int>))]
        public override System.Collections.Generic.List<int> ESeverityLevel { get; internal set; } = new[] { EventLogEntryType.Error.GetHashCode() }.ToList();

        [JsonProperty("eCode")]
        [JsonConverter(typeof(Json.WinEventConfigJsonConverter<int>))]
        public override System.Collections.Generic.List<int> EWindowsCode { get; internal set; } = new[] { 0, int.MaxValue }.ToList();
        [JsonProperty("allow")]
        [JsonConverter(typeof(Json.WinEventConfigJsonConverter<string>))]
        public override System.Collections.Generic.List<string> Allow { get; internal set; } = new[] { "*" }.ToList();
        [JsonProperty("deny")]
        [JsonConverter(typeof(Json.WinEventConfigJsonConverter<string>))]
        public override System.Collections.Generic.List<string> Deny { get; internal set; } = new string[] { }.ToList();
    }
}
