/*
 * Reads a JSON string into a TimeSpan by exact match against hh:mm:ss, plus one extra format if
 * the constructor is given one. Input that is missing or doesn't match yields a zero TimeSpan; a
 * mismatch is also logged at debug level. Only reading is supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    public class TouchpointAnalyticsClientTimeSpanConverter : JsonPropertyConverter<TimeSpan>
    {
        public TouchpointAnalyticsClientTimeSpanConverter()
        {
        }

        public TouchpointAnalyticsClientTimeSpanConverter(string format)
        {
            if (!string.IsNullOrEmpty(format))
            {
                // Colons and dots are escaped so they match literally in a custom TimeSpan format,
                // e.g. "mm:ss.fff" becomes "mm\:ss\.fff".
                format = format.Replace(":", "\\:").Replace(".", "\\.");
                if (!_formats.Contains(format))
                {
                    _formats.Add(format);
                }
            }


        }

        /// <summary>
        /// CanConvert compares type names case-insensitively. A nullable TimeSpan has the name
        /// Nullable`1, so it fails the check and reads as zero.
        /// </summary>
        private static readonly string[] _allowedType = { "TimeSpan" };

        private readonly List<string> _formats = new[] { @"hh\:mm\:ss" }.ToList();

        protected override string[] AllowedType => _allowedType;

        private static readonly ILog LOG = LogManager.GetLogger("TouchpointAnalyticsClientTimeSpanConverter");

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            TimeSpan returnValue = new TimeSpan(0, 0, 0);
            if (CanConvert(objectType))
            {
                var input = Convert.ToString(reader.Value);

                // A null provider means the current culture. On failure, TryParseExact sets
                // returnValue to zero. For example, "01:30:00" gives 1h30m, but "25:00:00" fails
                // because hh allows only 0–23.
                if (!string.IsNullOrEmpty(input) &&
                    !TimeSpan.TryParseExact(input, _formats.ToArray(), null, out returnValue))

                {
                    LOG.Debug("Unable to convert '" + input + "' to valid timespan, supported timespan format '" + string.Join(",", _formats) + "'");
                }
            }
            return returnValue;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}
