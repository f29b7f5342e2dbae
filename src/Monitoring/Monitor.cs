/*
 * Pairs a monitored type, fixed at construction, with a settable group name and a statistic
 * summary.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Monitoring
{
    public class Monitor
    {
        public Monitor(System.Type type)
        {
            Type = type;
        }

        public string MonitorGroup { get; set; }

        public System.Type Type { get; }

        public StatisticSummary Summary { get; set; }
    }
}
