/*
 * Pairs one statistics attribute with the type of the property it applies to, and keeps what the
 * attribute's Calculate returns for a batch of values.
 */
using System;
using System.Collections.Generic;

using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute;

using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic
{
    public class OperationProcessResult
    {
        public OperationProcessResult(StatisticsAttribute attribute, Type propertyType)
        {
            Operation = attribute;
            Type = propertyType;
        }

        public StatisticsAttribute Operation { get; }

        public Type Type { get; }
        public object Result { get; private set; }

        public void Process(List<JValue> valuesList, object value)
        {
            // An empty batch leaves Result as it was, which is null before any calculation.
            if (valuesList.Count == 0)
                return;
            Result = Operation.Calculate(valuesList, value);
        }
    }
}
