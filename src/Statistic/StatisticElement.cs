/*
 * Accumulates JSON values sampled for one property and, on Process, runs one
 * OperationProcessResult per statistics attribute over the batch, in attribute order. Values
 * gather through AddValue until Process records their count, computes each result and starts an
 * empty batch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute;

using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic
{
    public class StatisticElement : ICloneable
    {
        private readonly StatisticsAttribute[] _attributes;

        private readonly PropertyInfo _propertyInfo;
        public readonly List<OperationProcessResult> Operation = new List<OperationProcessResult>();

        private List<JValue> _values = new List<JValue>();

        public StatisticElement(PropertyInfo prop, StatisticsAttribute[] attributes)
        {
            _attributes = attributes;
            _propertyInfo = prop;
            Property = prop.Name;

            foreach (StatisticsAttribute oper in attributes)
            {
                Operation.Add(new OperationProcessResult(oper, prop.PropertyType));
            }
        }

        public string Property { get; }
        public int NrOfSampledPackets { get; set; }

        public void AddValue(JValue value)
        {
            _values.Add(value);
        }

        public void ClearValues()
        {
            _values = new List<JValue>();
        }

        public void Process(object value)
        {
            // Save NrOfSampledPackets before processing an element
            NrOfSampledPackets = _values.Count;
            // NrOfSampledPackets, set just above, keeps the size of the batch being processed,
            // because the list is replaced right after.
            foreach (OperationProcessResult oper in Operation)
            {
                oper.Process(_values, value);
            }
            ClearValues();
        }

        public object Clone()
        {
            // The clone rebuilds its operations from the same attributes, so computed results are
            // not copied; pending values are, as shared JValue references.
            StatisticElement clone = new StatisticElement(_propertyInfo, _attributes);
            foreach (JValue val in _values)
            {
                clone.AddValue(val);
            }
            return clone;
        }
    }
}
