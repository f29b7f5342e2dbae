/*
 * Aggregation attribute that takes the largest numeric sample. It compares in double and converts
 * the result back to the first sample's type, under the prefix "Max".
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Attributes
{
    public class Max : AggregationAttribute
    {
        public override object Aggregate(List<object> samples)
        {
            // For int samples 3 and 7, this computes 7.0 and passes it to ConvertFromDouble with
            // int. For an empty list, Max throws InvalidOperationException.
            var type = samples.FirstOrDefault()?.GetType();
            return NumberHelper.ConvertFromDouble(samples.Select(NumberHelper.ConvertToDouble).Max(),type);
        }

        public override bool IsTypeSupported(Type type)
        {
            return NumberHelper.IsNumberType(type);
        }

        public override string PropertyPrefix
        {
            get
            {
                return "Max";
            }
        }
    }
}
