/*
 * Monitor contract built on IHasDataclass: a monitor opens and closes, collects a Sample for a
 * TriggerEventData, and builds a MonitorDataClass from a sequence of samples plus that event data.
 */
using IXVEVO.Code.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers;
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    public interface IMonitor : IHasDataclass
    {
        string Name { get; }

        bool Open();

        void Close();

        Sample CollectSample(TriggerEventData triggerEventData);

        MonitorDataClass GetDataClass(IEnumerable<Sample> samples, TriggerEventData triggerEventData);
    }
}
