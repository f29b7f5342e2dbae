/*
 * Base for monitor records that stamps each instance with the local time at creation. It exposes
 * ClassVersion and ClassID, both marked GroupBy, and writes the version and time under short JSON
 * names.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute;
using Newtonsoft.Json;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    public abstract class MonitorDataClass : DataClass
    {
        [GroupBy]
        [JsonProperty("V")]
        public abstract override string ClassVersion { get; }

        [GroupBy]
        public abstract string ClassID { get; }

        protected MonitorDataClass()
            : base()
        {
            // Every record carries a time even if the caller never assigns one. The setter still
            // allows it to be overwritten.
            DateTime = DateTime.Now;
        }

        [JsonProperty("DT")]
        public sealed override DateTime DateTime { get; set; }
    }
}
