/*
 * Computes the median of the non-null numeric samples, rounded to three decimals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Statistics;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute
{
    public class Median : StatisticsAttribute
    {
        public Median(string attrId)
        {
            AttributeId = attrId;
        }

        public override string AttributeId { get; }

        /// <summary>
        /// Example: samples 3, 1, 8 and 2 sort to 1, 2, 3, 8, and the two middle values average to
        /// 2.5. Only the first remaining sample's type is checked, and an all-null list throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public override object Calculate(List<JValue> elements, object value)
        {
            // A sample without the value has a null entry, which is left out.
            elements = elements.Where(element => element != null).ToList();
            switch (elements[0].Type)
            {
                case JTokenType.Float:
                case JTokenType.Integer:
                    return Math.Round(Statistics.Median(
                        elements.Select(element => Convert.ToDouble(element.Value)).ToList()), 3);
                default:
                    throw new ArgumentException(string.Format("Type {0} not supported for Median calculation",
                            JTokenType.None),
                        elements[0].Type.ToString());
            }
        }
    }
}
