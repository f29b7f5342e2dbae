/*
 * Writes a list of data classes as a JSON array in which each element is wrapped in a one-property
 * object named after that element's key. The list is first serialized in the usual way. Each
 * resulting token is then paired by index with its source object. The key comes from the object
 * itself when it supplies one, and otherwise from its DataClassKey attribute. Reading is switched
 * off, so this converter only writes.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    public class DataClassListConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(List<DataClass>).IsAssignableFrom(objectType);
        }

        public override bool CanRead => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotImplementedException("Reading is not supported!");
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The array holds one token per list item in list order, which is what lets index i
            // below address the matching DataClass.
            JArray resultArray = JArray.FromObject(value, serializer);

            List<DataClass> dataClassList = (List<DataClass>)value;

            for (int i = 0; i < resultArray.Count; i++)
            {
                JToken resultToken = resultArray[i];

                JObject newJObject = new JObject();
                // Example: an item whose key is "x" and which serializes as {"a":1} becomes
                // {"x":{"a":1}} in the output array.
                newJObject.Add(FindDataClassKey(dataClassList[i]), resultToken);
                resultArray[i] = newJObject;
            }

            resultArray.WriteTo(writer);
        }

        private string FindDataClassKey(DataClass dataClass)
        {
            if (dataClass is IDataClassKeyOverrider keyOverrider)
            {
                return keyOverrider.Key;
            }
            else
            {
                // Every item that does not supply its own key must carry a DataClassKey attribute
                // on its runtime type, because no key can be read here otherwise.
                return ((DataClassKey)dataClass.GetType().GetCustomAttribute(typeof(DataClassKey))).value;
            }
        }
    }
}
