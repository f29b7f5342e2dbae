/*
 * Aggregation attribute that takes the median of numeric samples with MathNet.Numerics. The result
 * is converted back to the first sample's type and labelled "Median".
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Helpers;
using MathNet.Numerics.Statistics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Attributes
{
    public class Median : AggregationAttribute
    {
        public override object Aggregate(List<object> samples)
        {
            // MathNet's Median gives the midpoint for an even count: samples 2, 4, 6, 8 give 5.0.
            // That value then goes to ConvertFromDouble with the first sample's type.
            var type = samples.FirstOrDefault()?.GetType();            
            return NumberHelper.ConvertFromDouble(samples.Select(NumberHelper.ConvertToDouble).Median(), type);
        }

        public override bool IsTypeSupported(Type type)
        {
            return NumberHelper.IsNumberType(type);
        }

        public override string PropertyPrefix
        {
            get
            {
                return "Median";
            }
        }
    }
}
