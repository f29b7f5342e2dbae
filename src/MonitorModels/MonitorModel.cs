/*
 * Base for monitor events: EventTime starts at local construction time and subclasses may override
 * DataSource.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels
{
    public abstract class MonitorModel
    {
        public virtual DateTime EventTime { get; set; } = DateTime.Now;

        public virtual string DataSource { get; set; }
    }
}
