/*
 * Estimates running time in seconds from the number of samples, counting value minutes for each
 * sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute
{
    public class TimeRunning : StatisticsAttribute
    {
        public override string AttributeId { get; }

        public TimeRunning(string attrId)
        {
            AttributeId = attrId;
        }

        /// <summary>
        /// The type comes from the first non-null sample; if every sample is null, First throws
        /// InvalidOperationException.
        /// </summary>
        public override object Calculate(List<JValue> elements, object value)
        {
            // Every sample counts, but the type is taken from one that has the value.
            switch (elements.First(element => element != null).Type)
            {
                case JTokenType.Float:
                case JTokenType.Integer:
                    return GetTimeRunningInSec(elements, value);
                default:
                    throw new ArgumentException(
                        string.Format("Type {0} not supported for TimeRunning calculation",
                            JTokenType.None),
                        elements[0].Type.ToString());
            }
        }

        private int GetTimeRunningInSec(List<JValue> elements, object value)
        {
            var sec = 0;

            try
            {
                // Null samples count too. Example: 5 samples with value 2 give 5 × (2 × 60) = 600.
                // A null value gives 0, and a value that cannot become an Int16, such as text or a
                // number above 32767, is caught and also returns 0.
                sec = elements.Count*((Convert.ToInt16(value))*60);
            }
            catch (Exception)
            {
                // Do Nothing, Something went wrong in conversion or calculation 
            }

            return sec;
        }
    }
}
