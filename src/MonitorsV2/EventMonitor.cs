/*
 * Adapts Monitor for event-driven monitors that keep no sample history: CollectSample always
 * yields null, and GetDataClass ignores the samples it is given and builds the data class only
 * from the triggering event through CollectEvent.
 */
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    public abstract class EventMonitor<D> : Monitor<Sample, D, IEnumerable<Sample>> where D : MonitorDataClass, new()
    {
        protected abstract D CollectEvent(TriggerEventData triggerEventData);

        protected override Sample CollectSample(TriggerEventData triggerEventData)
        {
            return null;
        }

        protected override D GetDataClass(IEnumerable<Sample> samples, TriggerEventData triggerEventData)
        {
            return CollectEvent(triggerEventData);
        }
    }
}
