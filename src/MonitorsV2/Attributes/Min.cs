/*
 * Aggregation attribute that takes the smallest numeric sample. It compares in double and converts
 * the result back to the first sample's type, under the prefix "Min".
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Attributes
{
    public class Min : AggregationAttribute
    {
        public override object Aggregate(List<object> samples)
        {
            // For int samples 9 and 4, this computes 4.0 and passes it to ConvertFromDouble with
            // int. For an empty list, Min throws InvalidOperationException.
            var type = samples.FirstOrDefault()?.GetType();
            return NumberHelper.ConvertFromDouble(samples.Select(NumberHelper.ConvertToDouble).Min(), type);
        }

        public override bool IsTypeSupported(Type type)
        {
            return NumberHelper.IsNumberType(type);
        }

        public override string PropertyPrefix
        {
            get
            {
                return "Min";
            }
        }
    }
}
