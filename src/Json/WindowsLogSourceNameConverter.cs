using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    public sealed class WindowsLogSourceNameConverter<T> : IWinEventLogConfigConverter<T>
    {
        private static ILog Log => LogManager.GetLogger("WindowsEventLogTypeConvertor");

        /// <summary>
        /// Splits on commas and trims each name; empty or null input yields one entry holding
        /// defaultValue converted to a string.
        /// </summary>
        public List<T> ProcessData(object inputValue, object defaultValue)
        {
            List<string> winEventSeverity = new List<string>();
            try
            {
                var sv = Convert.ToString(inputValue);
                if (!string.IsNullOrEmpty(sv))
                {
                    // Split never returns null, so this default branch is never taken.
                    var severityStrings = sv.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries) ?? new[] { Convert.ToString(defaultValue) };
                    foreach (var severityString in severityStrings)
                    {
                        winEventSeverity.Add(severityString.Trim());
                    }
                }
                else
                {
                    winEventSeverity.Add(Convert.ToString(defaultValue));
                }
            }
            catch (Exception e)
            {
                Log.Debug(e);
            }
            return winEventSeverity.Cast<T>().ToList();
        }
    }
}
