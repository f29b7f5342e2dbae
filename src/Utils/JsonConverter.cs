/*
 * Converts objects to and from JSON text with DataContractJsonSerializer, going through UTF-8
 * bytes in a memory stream. The type parameter fixes the contract used in both directions.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    class JsonConverter
    {
        public static string SerializeObject<T>(T obj)
        {
            string jsonString = string.Empty;
            MemoryStream ms = null;
            try
            {
                using (ms = new MemoryStream())
                {
                    // The serializer is built for the declared type T rather than for the runtime
                    // type of obj.
                    var serializer = new DataContractJsonSerializer(typeof(T));
                    serializer.WriteObject(ms, obj);
                    byte[] json = ms.ToArray();
                    // The serializer writes UTF-8, so decoding the buffer with UTF-8 gives back
                    // the JSON text unchanged.
                    jsonString = Encoding.UTF8.GetString(json, 0, json.Length);
                }
            }
            finally
            {
                if (ms != null)
                {
                    ms.Dispose();
                }
            }

            return jsonString;
        }

        public static T DeserializeObject<T>(string input)
        {
            T deserializedObject = default(T);
            MemoryStream ms = null;
            try
            {
                // A null input makes GetBytes throw before any stream exists, and malformed JSON
                // makes ReadObject throw; neither is caught here.
                using (ms = new MemoryStream(Encoding.UTF8.GetBytes(input)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(T));
                    deserializedObject = (T)serializer.ReadObject(ms);
                }
            }
            finally
            {
                if (ms != null)
                {
                    ms.Dispose();
                }
            }

            return deserializedObject;
        }
    }
}
