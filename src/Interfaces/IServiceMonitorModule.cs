/*
 * Monitor module contract whose Run returns a sequence of MonitorDataClass. The out variance lets
 * a module returning a List of them be used where one returning IEnumerable is expected.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    public interface IServiceMonitorModule<out MDC> where MDC : IEnumerable<MonitorDataClass>
    {
        void Setup();
        void Close();
        MDC Run();
    }
}
