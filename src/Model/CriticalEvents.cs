/*
 * Turns a log4net logging event into a record shaped for the Windows event log, filled once in the
 * constructor and read-only afterwards. The provider name is the last dot-separated part of the
 * logger name, the error type comes from the log level, and the message is a multi-line text with
 * the logger, rendered message, time and top stack frame.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using log4net.Core;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    public class CriticalEvents
    {
        public string ProviderName { get; private set; }

        public EventLogEntryType EntryType { get; private set; }

        public EventLogEntryType ErrorType { get; private set; }
        public string Message { get; private set; }

        public WindowsEventCodes WindowsEventCode { get; private set; }

        public DateTime RecordTime { get; private set; }

        /// <summary>
        /// The event code falls back to DiskLogical when none is passed. loggingEvent and its
        /// LoggerName must be non-null, because both are dereferenced before any null check.
        /// </summary>
        public CriticalEvents(LoggingEvent loggingEvent, WindowsEventCodes windowsEventCode = WindowsEventCodes.DiskLogical)
        {
            SetProviderName(loggingEvent.LoggerName);
            SetEventLogEntryType(loggingEvent.Level);
            SetEventLogErrorType(loggingEvent.Level);
            SetLogEventMessage(loggingEvent);
            WindowsEventCode = windowsEventCode;
            RecordTime = loggingEvent.TimeStamp;
        }

        private void SetProviderName(string loggerName)
        {
            // For "A.B.Monitor" this gives "Monitor"; if the name has no non-empty parts, the
            // result is null.
            ProviderName = loggerName.Split(".".ToCharArray(),StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        }

        private void SetEventLogEntryType(Level eventlevel)
        {            
            // EntryType is Information for every level; the level only affects ErrorType.
            EntryType = EventLogEntryType.Information;
        }

        private void SetEventLogErrorType(Level eventlevel)
        {
            // The level name is uppercased before matching: ERROR and FATAL give Error, WARN gives
            // Warning, and DEBUG, INFO or any other level gives Information.
            switch (eventlevel.ToString().ToUpper())
            {
                case "ERROR":
                case "FATAL":
                    ErrorType = EventLogEntryType.Error;
                    break;
                case "WARN":
                    ErrorType = EventLogEntryType.Warning;
                    break;
                default:
                    ErrorType = EventLogEntryType.Information;
                    break;
            }
        }

        private void SetLogEventMessage(LoggingEvent loggingEvent)
        {
            var errorStringBuilder = new StringBuilder();
            // The leading blank line makes the message start on its own line.
            errorStringBuilder.AppendLine();
            errorStringBuilder.AppendLine("FullName : " + loggingEvent?.LoggerName);
            errorStringBuilder.AppendLine("Error Message : " + loggingEvent?.RenderedMessage);
            errorStringBuilder.AppendLine(string.Format("Error Time : {0}", loggingEvent?.TimeStamp));

            // Only the first stack frame from the location information is reported. When log4net
            // supplies no frames, the MethodInfo line is left out.
            var innerMostExceptionFrame = loggingEvent?.LocationInformation?.StackFrames?.FirstOrDefault();
            if (innerMostExceptionFrame != null)
            {
                var methodName = innerMostExceptionFrame.Method.Name;
                var methodParameters = innerMostExceptionFrame.Method?.Parameters == null ? "" : string.Join(", ", innerMostExceptionFrame.Method?.Parameters);
                errorStringBuilder.AppendLine("MethodInfo : " + methodName + "(" + methodParameters + ")" + " : line " + innerMostExceptionFrame.LineNumber);
            }
            Message = errorStringBuilder.ToString();
        }
    }
}
