/*
 * Base class for triggers: subclasses call RaiseEvent, which wraps the data in a TriggerEventData
 * naming this trigger as its source and invokes Triggered when any handler is attached.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers
{
    public abstract class Trigger
    {
        public event EventHandler<TriggerEventData> Triggered;

        public Trigger(string settings)
        {
        }

        protected void RaiseEvent(EventArgs args, Dictionary<string, string> eventData)
        {
            Triggered?.Invoke(this, new TriggerEventData() { SourceTrigger = this, TriggerData = eventData });
        }
    }
}
