using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using Newtonsoft.Json;
using System.Diagnostics;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    /// <summary>
    /// Picks a value converter from the JSON property name, one of eCode/e, eSeverity/s, allow/a
    /// or deny/d; under any other name the property keeps its value.
    /// </summary>
    internal class WinEventConfigJsonConverter<T> : JsonConverter
    {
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
            object defaultValue = null;
            // The converter is chosen for each call, as one instance serves every read.
            IWinEventLogConfigConverter<T> converter = null;

            // The property's name is the last part of its path, wherever the object sits.
            string name = reader.Path.Substring(reader.Path.LastIndexOf('.') + 1);
            if (name == "eCode" || name == "e")
            {
                converter = new WindowsEnumCodeConverter<T>();
            }
            else if (name == "eSeverity" || name == "s")
            {
                converter = new WindowsEventSeverityConverter<T>();
                // Second argument handed to the chosen converter: Error for severity, "*" for
                // allow, an empty string for deny, null for codes.
                defaultValue = EventLogEntryType.Error;
            }
            else if (name == "allow" || name == "a")
            {
                converter = new WindowsLogSourceNameConverter<T>();
                defaultValue = "*";
            }
            else if (name == "deny" || name == "d")
            {
                converter = new WindowsLogSourceNameConverter<T>();
                defaultValue = string.Empty;
            }

            return converter != null ? converter.ProcessData(reader.Value, defaultValue) : existingValue;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
        }
    }
}
