using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using log4net;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    public class JsonHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(JsonHelper));

        /// <summary>
        /// The HH placeholder is a 24-hour clock, so 13:05 serializes as 13.
        /// K writes Z for a UTC time, the form of the files already written, and the offset for a
        /// local time, which then reads back as the same moment.
        /// </summary>
        private const string DATE_FORMAT = "yyyyMMddTHHmmssK";

        public static string GetJson<T>(T input)
        {
            var serializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { DateTimeFormat = new DateTimeFormat(DATE_FORMAT)
            });
            string jsonStr = string.Empty;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                serializer.WriteObject(memoryStream, input);
                memoryStream.Position = 0;
                using (var reader = new StreamReader(memoryStream))
                {
                    // Unescapes the JSON-legal "\/" that DataContractJsonSerializer writes, so
                    // URLs and paths read as plain slashes.
                    jsonStr = reader.ReadToEnd().Replace(@"\/", "/");
                }
            }
            return jsonStr;
        }

        /// <summary>
        /// Returns null on malformed JSON instead of throwing. A null input still throws from
        /// GetBytes, outside the try.
        /// </summary>
        public static T GetObject<T>(string input) where T : class
        {
            var serializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { DateTimeFormat = new DateTimeFormat(DATE_FORMAT)});
            object result = null;

            using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(input)))
            {
                try
                {
                    result = serializer.ReadObject(memoryStream);
                }
                catch (Exception e)
                {
                    LOG.Error($"Unable to read {typeof(T)} object from stream - Error: {e.Message}");
                }
            }

            return result as T;
        }
    }
}
