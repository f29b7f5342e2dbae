/*
 * Gives each distinct string's share of the non-null samples as a percentage, or the percentage of
 * boolean samples that are true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute
{
    public class Percentile : StatisticsAttribute
    {
        public Percentile(String id)
        {
            AttributeId = id;
        }

        public override string AttributeId { get; }

        public override object Calculate(List<JValue> elements, object value)
        {
            // A sample without the value has a null entry, which is left out.
            elements = elements.Where(element => element != null).ToList();
            // Only the first remaining sample's type picks the branch; an all-null list throws
            // ArgumentOutOfRangeException here.
            switch (elements[0].Type)
            {
                case JTokenType.String:
                    var strings = elements.Select(element => Convert.ToString(element.Value)).ToList();

                    // Example: a, b, a gives a→66.666… and b→33.333…; these shares are not
                    // rounded, and keys compare case-sensitively.
                    return strings.GroupBy(s => s)
                        .Select(g => new {Value = g.Key, Count = g.Count()})
                        .ToDictionary(item => item.Value, item => 100.0 * item.Count / strings.Count);

                case JTokenType.Boolean:
                    var bools = elements.Select(element => Convert.ToBoolean(element.Value)).ToList();
                    var trues = bools.Count(b => b);
                    // Example: true, false, false gives 100 × 1 / 3, returned as 33.333.
                    return Math.Round((100.0*trues) / bools.Count, 3);

                default:
                    throw new ArgumentException(string.Format("Type {0} not supported for Percentile calculation",
                            JTokenType.None),
                        elements[0].Type.ToString());
            }
        }
    }
}
