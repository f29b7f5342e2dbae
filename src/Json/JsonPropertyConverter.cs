using System;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    /// <inheritdoc />
    /// <summary>
    ///  Configuration for all available deserialized object 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class JsonPropertyConverter<T> : JsonConverter
    {
        protected abstract string[] AllowedType { get; }

        /// <summary>
        /// Check if object is converent with allowed list defined 
        /// </summary>
        /// <param name="objectType"></param>
        /// <returns></returns>
        public override bool CanConvert(Type objectType)
        {
            // Type names compare lower-cased, so "TimeSpan" matches a type named timespan in any
            // case.
            var type = objectType?.Name?.ToLower() ?? string.Empty;
            // With a null or empty allowed list every type is accepted; with a non-empty list only
            // listed names pass.
            if (!string.IsNullOrEmpty(type) && AllowedType?.Length > 0)
            {
                foreach (var item in AllowedType)
                {
                    if (!string.IsNullOrEmpty(item) && item.ToLower() == type)
                    {
                        return true;
                    }
                }
                return false;
            }
            return true;
        }
    }

}
