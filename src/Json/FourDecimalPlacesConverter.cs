/*
 * Rounds double, float and decimal values to four decimal places when writing JSON, and on reading
 * converts the raw token value to the requested numeric type.
 */
using System;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    public class FourDecimalPlacesConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(double) || objectType == typeof(float) || objectType == typeof(decimal);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return Convert.ChangeType(reader.Value, objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Decimals pass through double before rounding, and midpoints go to the even digit by
            // default; for example, 1.234567 is written as 1.2346.
            writer.WriteValue(Math.Round(Convert.ToDouble(value), 4));
        }
    }
}
