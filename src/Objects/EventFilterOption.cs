/*
 * JSON options naming an event channel, a filter for it and how many days back to look, under
 * one-letter property names.
 */
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    public class EventFilterOption
    {
        [JsonProperty("c")] public string ChannelName { get; set; }

        [JsonProperty("f")] public string Filter { get; set; }

        [JsonProperty("d")] public int LookbackDays { get; set; }
    }
}
