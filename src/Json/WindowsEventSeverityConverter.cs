/*
 * Parses comma-separated integer severities, keeping only values defined in EventLogEntryType.
 * Invalid entries are logged at debug level and dropped. Null or empty input is logged and yields
 * an empty list.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using log4net;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    public sealed class WindowsEventSeverityConverter<T> : IWinEventLogConfigConverter<T>
    {
        private static ILog Log => LogManager.GetLogger("WindowsEventSeverityConvertor");

        public List<T> ProcessData(object inputValue, object defaultValue)
        {
            List<int> winEventSeverity = new List<int>();
            try
            {
                var sev = Convert.ToString(inputValue);
                if (!string.IsNullOrEmpty(sev))
                {
                    // For example, "1, 2,3,x" keeps 1 and 2. int.TryParse accepts the surrounding
                    // spaces in " 2", but 3 isn't a defined entry type and x isn't a number.
                    var severityStrings = sev.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries) ?? new[] { Convert.ToString(defaultValue) };
                    foreach (var severityString in severityStrings)
                    {
                        int severity;
                        if (int.TryParse(severityString, out severity))
                        {
                            // IsDefined takes the int directly because the enum's underlying type
                            // is int.
                            if (Enum.IsDefined(typeof(EventLogEntryType), severity))
                            {
                                winEventSeverity.Add(severity);
                            }
                            else
                            {
                                Log.Debug($"'{severityString}' is not valid EventLogEntryType code.");
                            }
                        }
                        else
                        {
                            Log.Debug($"'{severityString}' is not valid input.");
                        }
                    }
                }
                else
                {
                    throw new ArgumentException($"Input value : '{inputValue}' is not valid,Fallback to default '{EventLogEntryType.Error}'severity");
                }
            }
            catch (Exception e)
            {
                Log.Debug(e);
            }
            // The cast is outside the try, so a T that a boxed int can't be cast to throws to the
            // caller.
            return winEventSeverity.Cast<T>().ToList();
        }
    }
}
