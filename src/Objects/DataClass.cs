using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// Base of every collected record. The key of a class is its [DataClassKey] attribute. Two
    /// records are equal when they are of the same type and serialize to the same content, the
    /// time stamp aside; they sort newest first, so the last state of an ID comes first.
    /// </summary>
    public abstract class DataClass : IComparable
    {
        /// <summary>
        /// Shared by all records; the resolver drops DateTime from every type's contract, so
        /// equality ignores when a record was seen.
        /// </summary>
        private static readonly JsonSerializerSettings ContentSettings = new JsonSerializerSettings { ContractResolver = new ContentContractResolver() };

        public virtual string ClassVersion { get; }

        public virtual DateTime DateTime { get; set; }

        public int Instance { get; set; }

        public override bool Equals(object obj)
        {
            // Instance and ClassVersion are serialized too, so they take part in equality.
            return obj != null && obj.GetType() == GetType() && ContentJson() == ((DataClass)obj).ContentJson();
        }

        public override int GetHashCode()
        {
            // Built from the same JSON as Equals, so equal records hash alike; both serialize on
            // every call.
            return ContentJson().GetHashCode();
        }

        public int CompareTo(object obj)
        {
            // Reversed: a later DateTime sorts first. Against a non-DataClass this record sorts
            // first.
            return obj is DataClass other ? other.DateTime.CompareTo(DateTime) : -1;
        }

        private string ContentJson()
        {
            return JsonConvert.SerializeObject(this, ContentSettings);
        }

        private class ContentContractResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                // Matched by member name, so a subclass override of DateTime is dropped as well.
                return base.CreateProperties(type, memberSerialization).Where(p => p.UnderlyingName != nameof(DataClass.DateTime)).ToList();
            }
        }
    }
}
