/*
 * Splits comma-separated source names and trims each one. Null or empty input yields a
 * single-entry list holding defaultValue as a string.
 */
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

        public List<T> ProcessData(object inputValue, object defaultValue)
        {
            List<string> sourceNames = new List<string>();
            try
            {
                var input = Convert.ToString(inputValue);
                if (!string.IsNullOrEmpty(input))
                {
                    var names = input.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries) ?? new[] { Convert.ToString(defaultValue) };
                    foreach (var name in names)
                    {
                        // An entry of only spaces is kept as "".
                        sourceNames.Add(name.Trim());
                    }
                }
                else
                {
                    // A null defaultValue converts to "", giving [""].
                    sourceNames.Add(Convert.ToString(defaultValue));
                }
            }
            catch (Exception e)
            {
                Log.Debug(e);
            }
            // This cast only succeeds when T is string or object; any other T throws outside the
            // try.
            return sourceNames.Cast<T>().ToList();
        }
    }
}
