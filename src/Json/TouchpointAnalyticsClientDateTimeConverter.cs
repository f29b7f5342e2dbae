/*
 * Formats and parses JSON dates with a fixed pattern under the invariant culture, taking the
 * pattern from the shared constants unless the caller passes one in.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json.Converters;
using System.Globalization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    public class TouchpointAnalyticsClientDateTimeConverter : IsoDateTimeConverter
    {
        private static string DATE_FORMAT = TouchpointAnalyticsClientConstants.DateFormat;

        public TouchpointAnalyticsClientDateTimeConverter()
        {
            DateTimeFormat = DATE_FORMAT;
            // The invariant culture keeps month names and separators the same on every machine,
            // whatever its regional settings are.
            Culture = CultureInfo.InvariantCulture;
        }

        public TouchpointAnalyticsClientDateTimeConverter(string dateFormat)
        {
            DateTimeFormat = dateFormat;
            Culture = CultureInfo.InvariantCulture;
        }
    }
}
