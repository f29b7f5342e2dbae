/*
 * Turns one comma-separated JSON string into a string array, trimming each entry and forcing its
 * case as chosen in the constructor. Only reading is supported.
 */
using System;
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    /// <inheritdoc />
    /// <summary>
    /// Convert array of string
    /// Sample  [UserName, DomainName] TO  ['USERNAME','DOMAINNNAME']
    /// </summary>
    public class TouchpointAnalyticsClientSringArrayConverter : JsonPropertyConverter<string>
    {

        /// <summary>
        /// An empty allowed list makes the inherited CanConvert return true for every type.
        /// </summary>
        protected override string[] AllowedType => new string[] { };
        private readonly StringDataCasing _dataCasingType;
        public TouchpointAnalyticsClientSringArrayConverter(StringDataCasing dataCasingType)
        {
            _dataCasingType = dataCasingType;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            List<string> stringArray = new List<string>();

            // A null JSON value becomes an empty string, which produces an empty array.
            var input = Convert.ToString(reader.Value);

            if (!string.IsNullOrEmpty(input))
            {
                // For example, "UserName, DomainName" with ToUpper gives
                // ["USERNAME","DOMAINNAME"].
                var stringValuesArr = input.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                foreach (var item in stringValuesArr ?? new string[0])
                {
                    // An entry made only of spaces passes this check and becomes "" after
                    // trimming.
                    if (!string.IsNullOrEmpty(item))
                    {
                        // If the casing is neither ToLower nor ToUpper, no entry is added and the
                        // array is empty.
                        if (_dataCasingType == StringDataCasing.ToLower)
                        {
                            stringArray.Add(item.Trim().ToLower());
                        }
                        else if (_dataCasingType == StringDataCasing.ToUpper)
                        {
                            stringArray.Add(item.Trim().ToUpper());
                        }
                    }
                }
            }
            return stringArray.ToArray();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}
