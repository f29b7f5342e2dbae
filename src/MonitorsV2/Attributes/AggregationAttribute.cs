using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Helpers;
using System;
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Attributes
{
    /// <summary>
    /// Determines how to aggregate a collection of values of sensor
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public abstract class AggregationAttribute : Attribute
    {
        /// <summary>
        /// Callers should check this before Aggregate, since Aggregate casts or converts each
        /// sample without checking.
        /// </summary>
        public abstract bool IsTypeSupported(Type type);

        /// <summary>
        /// Reduces all samples of one property to a single value.
        /// </summary>
        public abstract Object Aggregate(List<Object> samples);

        /// Prefix for field name/remote logger attribute name
        public virtual string PropertyPrefix
        {
            get
            {
                // Defaults to the full type name when a subclass gives no shorter prefix.
                return GetType().FullName;
            }
        }
    }
}
