/*
 * Aggregation attribute that averages numeric samples after converting each one to double; the
 * result stays a double and the field prefix is "Avg".
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Attributes
{
    public class Average : AggregationAttribute
    {
        public override object Aggregate(List<object> samples)
        {
            // Enumerable.Average throws InvalidOperationException when samples is empty.
            return samples.Select(NumberHelper.ConvertToDouble).Average();
        }

        public override bool IsTypeSupported(Type type)
        {
            return NumberHelper.IsNumberType(type);
        }

        public override string PropertyPrefix
        {
            get
            {
                return "Avg";
            }
        }
    }
}
