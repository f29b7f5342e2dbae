/*
 * Aggregation attribute for boolean samples that gives the share of samples that were true, under
 * the prefix "PercTime".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Attributes
{
    public class PercTime : AggregationAttribute
    {
        public override bool IsTypeSupported(Type type)
        {
            return type == typeof(bool);
        }

        public override object Aggregate(List<object> samples)
        {
            // For true, false, true, true this gives 3 / 4.0 = 0.75. An empty list gives NaN, and
            // a non-bool sample makes Cast throw InvalidCastException.
            return samples.Cast<Boolean>().Count(sample => sample) / (double)samples.Count;
        }

        public override string PropertyPrefix
        {
            get
            {
                return "PercTime";
            }
        }
    }
}
