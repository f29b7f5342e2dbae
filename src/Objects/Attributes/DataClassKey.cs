/*
 * Class-only attribute that carries a single string key, kept in the public value field.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DataClassKey : Attribute
    {
        public string value;

        public DataClassKey(string value)
        {
            this.value = value;
        }
    }
}
