using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.Code.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    /// <summary>
    /// S, D and T are the sample, data class and sample-sequence types. The explicit IMonitor
    /// members adapt the untyped interface to them.
    /// </summary>
    public abstract class Monitor<S, D, T> : IMonitor, IHasDataclass where S : Sample where D : MonitorDataClass where T : IEnumerable<S>
    {
        Sample IMonitor.CollectSample(TriggerEventData triggerEventData)
        {
            return CollectSample(triggerEventData);
        }

        MonitorDataClass IMonitor.GetDataClass(IEnumerable<Sample> samples, TriggerEventData triggerEventData)
        {
            // Casts each sample to S, so a sample of another type throws InvalidCastException when
            // enumerated. A null list stays null; the cast to T holds only when T accepts
            // IEnumerable<S>.
            return GetDataClass((T)(object)(samples == null ? null : samples.Cast<S>()), triggerEventData);
        }

        public abstract bool Open();
        public abstract void Close();

        /// <summary>
        /// The main function of this method on a monitor is to collect a sample given a TriggerEventData
        /// <param name="triggerEventData">The trigger data that triggered to collection of the sample</param>
        /// <returns>The sample that was collected, or null if not suitable to be collected</returns>
        /// </summary>
        protected abstract S CollectSample(TriggerEventData triggerEventData);

        /// <summary>
        /// The main function of this method on a monitor is to transform a list of sample into a dataclass
        /// <param name="samples">The history of samples to be aggregated; should be checked for null</param>
        /// <param name="triggerEventData">Additional relevant data that accompanies the trigger that requested the aggregation</param>
        /// <returns>The dataclass that aggregates the samples and the data provided by the triggering event</returns>
        /// </summary>
        protected abstract D GetDataClass(T samples, TriggerEventData triggerEventData);

        public Type DataClassType
        {
            get { return typeof(D); }
        }

        public abstract string Name { get; }
    }
}
