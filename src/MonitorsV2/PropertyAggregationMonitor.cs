using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    /// <summary>
    /// An implementation of monitor which aggregates samples by performing the aggregations specified on each sample property
    /// into the data class that will contain all the accumulated metrics for the monitor
    /// 
    /// For example, a sample can have a variable that indicates whenever some condition has been met
    /// The accumulated value defines in how many occurrences it happened. This can be done by applying the
    /// AggregationAttribute to the property in question, for example:
    /// 
    /// [SumAggregation]
    /// public uint HeadSet_Inserted = 0
    /// 
    /// The aggregated value is stored in the data class property named after the attribute's prefix followed by
    /// the sample property name, if such a property exists; multiple aggregations can be applied to one property,
    /// each one filling a different property in the dataclass
    /// </summary>
    /// <typeparam name="S">The sample type</typeparam>
    /// <typeparam name="D">The data class type</typeparam>
    public abstract class PropertyAggregationMonitor<S, D> : Monitor<S, D, IEnumerable<S>> where S : Sample where D : MonitorDataClass, new()
    {
        /// <summary>
        /// Samples must not be null here, or Select throws. With no samples, each aggregation
        /// receives an empty list.
        /// </summary>
        protected override D GetDataClass(IEnumerable<S> samples, TriggerEventData triggerEvent)
        {
            // Properties that no aggregation targets keep D's defaults.
            D resultClass = new D();
            // Go through every possible property in a sample
            foreach (PropertyInfo property in typeof(S).GetProperties())
            {
                // Collect all the different values for this property in the number of samples that are being aggregated
                List<object> values =
                    samples.Select(s => property.GetValue(s)).ToList();
                // Find out all the relevant aggregation attributes, usually there is only one
                List<AggregationAttribute> aggregations = property.GetCustomAttributes()
                    .Where(attr => attr is AggregationAttribute).Cast<AggregationAttribute>().Where(aggAttr => aggAttr.IsTypeSupported(property.PropertyType)).ToList();

                // Go through all the aggregation attributes and do as instructed
                aggregations.ForEach(attribute =>
                {
                    // If the target property is missing, it is silently skipped. The aggregated
                    // value's type must be assignable to that property, or SetValue throws.
                    typeof(D).GetProperty(attribute.PropertyPrefix + property.Name)?.SetValue(resultClass, attribute.Aggregate(values));
                });
            }

            return resultClass;
        }
    }
}
