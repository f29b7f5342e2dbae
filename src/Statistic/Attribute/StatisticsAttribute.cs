/*
 * Base for property attributes; each has an id and turns a list of sampled JSON values into one
 * statistic.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute
{
    [System.AttributeUsage(System.AttributeTargets.Property)]
    public abstract class StatisticsAttribute : System.Attribute
    {
        public abstract string AttributeId { get; }

        public abstract object Calculate(List<JValue> elements, object value);
    }
}
