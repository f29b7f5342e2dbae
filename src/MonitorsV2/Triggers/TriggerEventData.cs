using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers
{
    public class TriggerEventData
    {
        public Trigger SourceTrigger { get; set; }
        /// <summary>
        /// Arbitrary KVP that different triggers can use to communicate more complex data along with the trigger
        /// </summary>
        public Dictionary<string, string> TriggerData { get; set; } = new Dictionary<string, string>();
    }
}
