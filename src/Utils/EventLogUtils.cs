/*
 * Registers Windows event sources under the "IXVEVO Analytics" log and writes formatted entries
 * through cached EventLog objects. The static constructor registers the two built-in sources and
 * caches one EventLog per source, and GetEventLogObject adds further sources on first use. The
 * writing overloads fill in default source and log names and pass everything to the seven-argument
 * WriteEntryInEvents. That overload formats the message, turns the event code into an ID and, if
 * the write is rejected with an ArgumentException, retries once without a log name. Registration
 * goes through CreateEventLog, which first removes sources bound to a different log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class EventLogUtils
    {
        private const string _defaultLogName = "IXVEVO Analytics";
        private const string _defaultSourceName = "HPTAClient";
        public const string HPTADiagSourceName = "HPTADiag";
        public const string HPAnalyticsLogName = "IXVEVO Analytics";

        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(EventLogUtils));

        /// <summary>
        /// Keyed by source name. Each EventLog stays cached for the life of the process, so a
        /// change made to one, such as the Log name cleared in the retry, carries over to later
        /// writes.
        /// </summary>
        private static Dictionary<string, EventLog> eventLogsBySource = new Dictionary<string, EventLog>();

        /// <summary>
        /// A source-to-log pairing; the private constructor leaves GetEventLogs as the only place
        /// that builds them.
        /// </summary>
        private class Log
        {
            public string LogName { get; private set; }

            public string SourceName { get; private set; }

            private Log() { }

            /// <summary>
            /// Returns the two built-in pairings, sources "HPTAClient" and "HPTADiag", both in the
            /// log "IXVEVO Analytics". Each call builds a new list.
            /// </summary>
            public static List<Log> GetEventLogs()
            {
                List<Log> logs = new List<Log>();

                Log log = null;

                //IXVEVO Analytics event logs.
                log = new Log()
                {
                    LogName = HPAnalyticsLogName,
                    SourceName = _defaultSourceName
                };
                logs.Add(log);

                log = new Log()
                {
                    LogName = HPAnalyticsLogName,
                    SourceName = HPTADiagSourceName
                };
                logs.Add(log);

                return logs;
            }
        }

        /// <summary>
        /// Runs once, before the first use of the class. An exception thrown here makes every later
        /// use of EventLogUtils throw TypeInitializationException. Add throws on a repeated source
        /// name, and the two built-in names differ.
        /// </summary>
        static EventLogUtils()
        {
            var logs = Log.GetEventLogs();

            foreach (var log in logs)
            {
                CreateEventLog(log.SourceName, log.LogName);

                var eventLog = new EventLog();
                eventLog.Source = log.SourceName;
                eventLog.Log = log.LogName;

                eventLogsBySource.Add(eventLog.Source, eventLog);
            }
        }

        /// <summary>
        /// Makes sure source is registered to logName on the local machine, which "." denotes.
        /// </summary>
        private static void CreateEventLog(string source, string logName)
        {
            //Check if the source already exists.
            if (EventLog.SourceExists(source))
            {
                string existingLogName = EventLog.LogNameFromSourceName(source, ".");

                // A source bound to another log is removed so the code below can register it under
                // logName. If that removal throws, the fallback deletes a whole log named after
                // the source and then removes the source again.
                if (!logName.Equals(existingLogName))
                {
                    try
                    {
                        EventLog.DeleteEventSource(source);
                    }
                    catch
                    {
                        EventLog.Delete(source);
                        EventLog.DeleteEventSource(source);
                    }
                }
            }

            // Applies the same cleanup to a source that has the log's own name but belongs to a
            // different log.
            if (EventLog.SourceExists(logName))
            {
                string existingLogName = EventLog.LogNameFromSourceName(logName, ".");
                if (!logName.Equals(existingLogName))
                {
                    try
                    {
                        EventLog.DeleteEventSource(logName);
                    }
                    catch
                    {
                        EventLog.Delete(logName);
                        EventLog.DeleteEventSource(logName);
                    }
                }
            }

            //Check if the source is registered; a missing log is created with it.
            if (!EventLog.SourceExists(source))
            {
                //Create the log and Source.
                EventLog.CreateEventSource(source, logName);
            }
        }

        /// <summary>
        /// Unknown sources are registered and cached on first request; later requests reuse the
        /// cached object. logName is used only on that first request, so a cached source keeps the
        /// log it was created with.
        /// </summary>
        private static EventLog GetEventLogObject(string sourceName, string logName = HPAnalyticsLogName)
        {
            if (!eventLogsBySource.TryGetValue(sourceName, out EventLog log))
            {
                CreateEventLog(sourceName, logName);

                log = new EventLog();
                log.Source = sourceName;
                log.Log = logName;

                eventLogsBySource[sourceName] = log;
            }
            return log;
        }

        public static void WriteEntryInEvents(string msg, EventLogEntryType entryType, WindowsEventCodes code)
        {
        }

        public static void WriteEntryInEvents(string msg, EventLogEntryType entryType, WindowsEventCodes code, string provider, EventLogEntryType errorType)
        {
            // Uses the default "HPTAClient" source in the "IXVEVO Analytics" log.
            WriteEntryInEvents(msg, entryType, code, provider, errorType, _defaultSourceName, HPAnalyticsLogName);
        }

        public static void WriteEntryInEvents(string msg, EventLogEntryType entryType, WindowsEventCodes code, string provider, EventLogEntryType errorType, string sourceName)
        {
            WriteEntryInEvents(msg, entryType, code, provider, errorType, sourceName, HPAnalyticsLogName);
        }

        /// <summary>
        /// Writes only when provider is non-empty; otherwise it returns without writing. The event
        /// ID is the decimal value of code, so a member with value 12 gives "12" and then 12. The
        /// text has the form "[provider].[n] msg", where n is errorType's hash code, which for this
        /// enum is its numeric value; provider "X" with Warning gives "[X].[2] msg".
        /// </summary>
        public static void WriteEntryInEvents(string msg, EventLogEntryType entryType, WindowsEventCodes code, string provider, EventLogEntryType errorType, string sourceName, string logName)
        {
            try
            {
                EventLog log = GetEventLogObject(sourceName, logName);

                if (!string.IsNullOrEmpty(provider))
                {
                    int eventID = int.Parse(Enum.Format(typeof(WindowsEventCodes), code, "D"));
                    try
                    {
                        log.WriteEntry(string.Format("[{0}].[{1}] {2}", provider, errorType.GetHashCode(), msg), entryType, eventID);
                    }
                    catch (ArgumentException ae)
                    {
                        LOG.Error("Error writing to the windows event log. Will try to ignore Log name.", ae);

                        // Clears the Log name on the cached, shared object, so later writes for
                        // this source also go out without a log name.
                        log.Log = "";
                        try
                        {
                            log.WriteEntry(string.Format("[{0}].[{1}] {2}", provider, errorType.GetHashCode(), msg), entryType, eventID);
                        }
                        catch (Exception e)
                        {
                            // The log call itself is guarded, so a failing logger cannot turn a
                            // failed write into an exception.
                            try
                            {
                                LOG.Error("Unable to write even ignoring log name. ", e);
                            }
                            catch { }
                        }
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            LOG.Error("Error writing to the windows event log. ", e);
                        }
                        catch { }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures from registering the source or converting the event ID land here.
                LOG.Error("Error While Writing Event-Logs. ", e);
            }
        }
    }
}
