/*
 * Abstracts a disposable event logger that exposes its source name and configuration and records
 * messages at error, warning or information level, each tagged with a WindowsEventCodes value.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper
{
    public interface IEventLog : IDisposable
    {
        string SourceName { get; }

        AbstractLogConfig EventLogConfig { get; }

        void LogWindowsEventError(String message, WindowsEventCodes code);

        void LogWindowsEventWarning(String message, WindowsEventCodes code);

        void LogWindowsEventInformation(String message, WindowsEventCodes code);
    }
}
