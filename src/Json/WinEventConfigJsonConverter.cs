using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using Newtonsoft.Json;
using System.Diagnostics;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    /// <summary>
    /// Picks a value converter from the JSON property path, so it only works where the path is one
    /// of eCode/e, eSeverity/s, allow/a or deny/d.
    /// </summary>
    internal class WinEventConfigJsonConverter<T> : JsonConverter
    {
        private IWinEventLogConfigConverter<T> _convertor;

        public WinEventConfigJsonConverter()
        {
        }

        public override bool CanConvert(System.Type objectType)
        {
            // Returns false, so the converter is used only where an attribute names it explicitly.
            return false;
        }

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            object param2 = null;

            // Path is compared whole, so the property must sit at the root of the document; a
            // nested path matches none of these.
            if (reader.Path=="eCode" || reader.Path == "e")
            {
                _convertor = new WindowsEnumCodeConverter<T>();
            }
            else if (reader.Path == "eSeverity" || reader.Path == "s")
            {
                _convertor = new WindowsEventSeverityConverter<T>();
                // Second argument handed to the chosen converter: Error for severity, "*" for
                // allow, an empty string for deny, null for codes.
                param2 = EventLogEntryType.Error;
            }
            else if (reader.Path == "allow" || reader.Path == "a")
            {
                _convertor = new WindowsLogSourceNameConverter<T>();
                param2 = "*";
            }
            else if (reader.Path == "deny" || reader.Path == "d")
            {
                _convertor = new WindowsLogSourceNameConverter<T>();
                param2 = string.Empty;
            }
            
            // On any other path _convertor is left unset on a fresh instance and this line throws.
            return _convertor.ProcessData(reader.Value, param2);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
        }
    }
}
