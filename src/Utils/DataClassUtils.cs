/*
 * Offers static helpers that move data classes between JSON text and files, merge freshly
 * collected detectable entries with stored and real-time ones, and fold a list of data packages
 * into one summary data class by reflection. JSON failures are logged as warnings to both the
 * Windows event log and log4net, and are turned into default, empty or null results instead of
 * exceptions. Both merge methods match entries by ID. Their result separates what must be
 * persisted (ToWrite) from what must be reported (ToReturn). Stored entries that no longer appear
 * are reported with Detected set to the missing state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class DataClassUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (DataClassUtils));

        /// <summary>
        /// These are the values held in IDetectable.Detected; the merge methods compare against
        /// DATA_CLASS_DETECTED and overwrite leftover stored entries with DATA_CLASS_MISSING.
        /// </summary>
        public const string DATA_CLASS_DETECTED = "detected";
        public const string DATA_CLASS_MISSING = "missing";

        /// <summary>
        /// Overwrites the whole file with the Json.NET text of obj; any failure is logged and
        /// swallowed, so the caller gets no signal that nothing was written.
        /// </summary>
        public static void SerializeToJson(object obj, FileInfo jsonFile)
        {
            try
            {
                var serializedData = JsonConvert.SerializeObject(obj);
                File.WriteAllText(jsonFile.FullName, serializedData);
            }
            catch (Exception ex)
            {
                var errMsg = $"Error serealizing JSON to file '{jsonFile.FullName}' for {obj.GetType().FullName}:\n{ex}";

                EventLogUtils.WriteEntryInEvents(errMsg, EventLogEntryType.Warning,
                    WindowsEventCodes.ErrorSeralizingJsonViaUtils);

                LOG.Warn(errMsg);
            }
        }

        /// <summary>
        /// Returns default(T) both for null input and for text that fails to parse, so callers
        /// cannot tell the two apart; parse errors are logged before falling through.
        /// </summary>
        public static T DeserializeFromJson<T>(string serializedString)
        {
            try
            {
                if (serializedString != null) return JsonConvert.DeserializeObject<T>(serializedString);
            }
            catch (Exception ex)
            {
                var errMsg = $"Error deserealizing JSON for {typeof (T).FullName}:\n{ex}";

                EventLogUtils.WriteEntryInEvents(errMsg, EventLogEntryType.Warning,
                    WindowsEventCodes.ErrorDeseralizingJsonViaUtils);

                LOG.Warn(errMsg);
            }

            return default(T);
        }

        /// <summary>
        /// Null input yields an empty list while a parse failure yields null, so callers must
        /// handle both; the JSON text null also deserializes to null.
        /// </summary>
        public static IEnumerable<T> DeserializeArray<T>(string serializedArray)
        {
            if (serializedArray == null) return new List<T>();

            try
            {
                return JsonConvert.DeserializeObject<IEnumerable<T>>(serializedArray);
            }
            catch (Exception ex)
            {
                var errMsg = $"Error deserealizing JSON array file for {typeof (T).FullName}:\n{ex}";
                EventLogUtils.WriteEntryInEvents(errMsg, EventLogEntryType.Warning,
                    WindowsEventCodes.ErrorDeseralizingJsonArrayViaUtils);
                LOG.Warn(errMsg);
            }

            return null;
        }

        /// <summary>
        /// Sorts the given list in place using T's own ordering, then keeps one entry per ID. For
        /// each element, Find returns the first entry with that ID in sorted order, and that entry
        /// is kept only if its Detected equals detectedState. Example: after sorting, [A(missing),
        /// A(detected), B(detected)] gives [B], because A's first entry is missing. Contains relies
        /// on T's Equals to keep the same entry from being added twice.
        /// </summary>
        public static List<T> GetLastRealTimeClasses<T>(List<T> realtimeDataclasses, string detectedState = DATA_CLASS_DETECTED) where T : IDetectable
        {
            List<T> rtClasses = new List<T>();
            realtimeDataclasses.Sort();
            foreach (T dataclass in realtimeDataclasses)
            {
                T item = realtimeDataclasses.Find(dc => dc.ID == dataclass.ID);
                if (item.Detected == detectedState && !rtClasses.Contains(item))
                {
                    rtClasses.Add(item);
                }
            }

            return rtClasses;
        }

        /// <summary>
        /// Three-way merge that mutates the caller's lists: matched entries are removed from
        /// oldEntries and rtdEntries, and leftover detected old entries are switched to missing in
        /// place. Example: old {A, B}, new {A}, rtd {A2, D}, where A2 shares A's ID, gives ToWrite
        /// {A, D} and ToReturn {A, A2, D, B(missing)} when B was detected.
        /// </summary>
        public static MergedLists<T> CombineEntries<T>(List<T> oldEntries, List<T> newEntries, List<T> rtdEntries)
            where T : IDetectable
        {
            // All three lists are required; an empty list is allowed and simply contributes no
            // entries.
            if (oldEntries == null || newEntries == null || rtdEntries == null)
                throw new Exception("None of the lists can be null");

            MergedLists<T> result = new MergedLists<T>();

            // new items should always be added to writing list (detected or missing)
            // and to the return list
            foreach (T newEntry in newEntries)
            {
                // Find returns default(T), which is null for reference types, when no entry has
                // the ID.
                T rtdEntry = rtdEntries.Find(e => newEntry.ID == e.ID);
                T oldEntry = oldEntries.Find(e => newEntry.ID == e.ID);
                result.ToWrite.Add(newEntry);
                result.ToReturn.Add(newEntry);

                if (rtdEntry != null)
                {
                    result.ToReturn.Add(rtdEntry);
                    // Consuming the matched real-time entry here means the second loop only sees
                    // real-time entries whose ID has no new entry.
                    rtdEntries.Remove(rtdEntry);
                }
                // Dropping the matched old entry keeps it from being reported as missing in the
                // last loop.
                if (oldEntry != null)
                    oldEntries.Remove(oldEntry);
            }

            // the remaining realtime entries that are not yet in the return list
            // are added to both the return and the writing list
            foreach (T rtEntry in rtdEntries)
            {
                // FindLast over ToReturn also filters duplicate IDs within rtdEntries itself, so
                // only the first real-time entry per ID is output and written.
                T alreadyOutputEntry = result.ToReturn.FindLast(r => r.ID == rtEntry.ID);
                T oldEntry = oldEntries.FindLast(o => o.ID == rtEntry.ID);
                if (alreadyOutputEntry == null)
                {
                    result.ToReturn.Add(rtEntry);
                    result.ToWrite.Add(rtEntry);
                }
                // The old entry with this ID is removed even when the real-time entry was not
                // output, so it is never reported as missing.
                if (oldEntry != null)
                    oldEntries.Remove(oldEntry);
            }

            // oldEntries that left here should be returned as missing
            foreach (T oldEntry in oldEntries)
            {
                // Only entries still marked detected are reported, and they go to ToReturn but not
                // ToWrite; entries already missing are dropped, so a missing state is reported
                // once.
                if (oldEntry.Detected == DATA_CLASS_DETECTED)
                {
                    oldEntry.Detected = DATA_CLASS_MISSING;
                    result.ToReturn.Add(oldEntry);
                }
            }

            return result;
        }

        /// <summary>
        /// Two-way merge without real-time data. New IDs are written and returned. Entries equal to
        /// the stored one by T's Equals are written only. Changed entries are written and returned.
        /// Unmatched stored entries are handled as in the three-list overload, and oldEntries loses
        /// every matched entry. Example: old {A, B}, new {A unchanged, C} gives ToWrite {A, C} and
        /// ToReturn {C, B(missing)} when B was detected.
        /// </summary>
        public static MergedLists<T> CombineEntries<T>(List<T> oldEntries, List<T> newEntries)
            where T : IDetectable
        {
            if (oldEntries == null || newEntries == null)
                throw new Exception("None of the lists can be null");

            MergedLists<T> result = new MergedLists<T>();

            foreach (T newEntry in newEntries)
            {
                T oldEntry = oldEntries.Find(e => newEntry.ID == e.ID);

                if (oldEntry == null)
                {
                    result.ToReturn.Add(newEntry);
                    result.ToWrite.Add(newEntry);
                }
                else
                {
                    if (newEntry.Equals(oldEntry))
                    {
                        // still needs to be written for keeping the last written timestamp
                        result.ToWrite.Add(newEntry);
                    }
                    else
                    {
                        result.ToWrite.Add(newEntry);
                        result.ToReturn.Add(newEntry);
                    }
                    // remove to list the rest of missing entries
                    oldEntries.Remove(oldEntry);
                }
            }

            // oldEntries that left here should be returned as missing
            foreach (T oldEntry in oldEntries)
            {
                if (oldEntry.Detected == DATA_CLASS_DETECTED)
                {
                    oldEntry.Detected = DATA_CLASS_MISSING;
                    result.ToReturn.Add(oldEntry);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds one DC summary from the packages by reflection over the public properties of the
        /// first package's runtime type. Only properties that are non-null on the first package are
        /// aggregated. The value type seen there decides the cast applied to every package. DC must
        /// declare a writable property named with a prefix for each aggregated name: Max, Min, Avg
        /// and StdDev for numbers, PercTime for bool, and Grouped for string and DateTime.
        /// Otherwise GetProperty returns null and SetValue throws.
        /// </summary>
        public static DC AggregateDataPackages<DC, P>(List<P> dataPackages) where DC : DataClass, new() where P : DataPackage<DC>
        {
            DC result = new DC();

            // An empty list returns a new DC with all summary properties left at their defaults.
            if (dataPackages.Count == 0)
            {
                return result;
            }
            var dataPackage = dataPackages.FirstOrDefault();
            // Held as a double so the divisions below are floating point; it is the full count n,
            // so the standard deviation is the population form dividing by n, not n - 1.
            double valuesPresentPackages = dataPackages.Count;
            PropertyInfo[] propertyInfos = dataPackage.GetType().GetProperties();
            for (var columnIterator = 0; columnIterator < propertyInfos.Length; columnIterator++)
            {
                PropertyInfo prop = propertyInfos[columnIterator];
                string propName = prop.Name;
                object val = prop.GetValue(dataPackage);
                if (val != null)
                {
                    // Any other non-null value type, for example a nested object, reaches the
                    // default branch and throws ArgumentException.
                    switch (val)
                    {
                        case float _:
                        {
                            // values is a lazy query, so Max, Min, Average and the deviation sum
                            // each re-read the property from every package. Example for values 2,
                            // 4, 6: max 6, min 2, avg 4, stdDev sqrt((4 + 0 + 4) / 3) ≈ 1.63.
                            var values = dataPackages.Select(package => (float)prop.GetValue(package));
                            double max = values.Max();
                            double min = values.Min();
                            double avg = values.Average();
                            var stdDev = Math.Sqrt(values.Select(value => Math.Pow(value - avg, 2)).Sum()/valuesPresentPackages);
                                
                            // Results are boxed doubles, so the target properties must be typed
                            // double or SetValue throws ArgumentException.
                            result.GetType().GetProperty("Max"+propName).SetValue(result, max);
                            result.GetType().GetProperty("Min"+propName).SetValue(result, min);
                            result.GetType().GetProperty("Avg"+propName).SetValue(result, avg);

                            result.GetType().GetProperty("StdDev"+propName).SetValue(result, stdDev);
                            break;
                        }
                        case double _:
                        {
                            var values = dataPackages.Select(package => (double) prop.GetValue(package));
                            double max = values.Max();
                            double min = values.Min();
                            double avg = values.Average();
                            var stdDev = Math.Sqrt(values.Select(value => Math.Pow(value - avg, 2)).Sum()/valuesPresentPackages);
                                
                            result.GetType().GetProperty("Max"+propName).SetValue(result, max);
                            result.GetType().GetProperty("Min"+propName).SetValue(result, min);
                            result.GetType().GetProperty("Avg"+propName).SetValue(result, avg);

                            result.GetType().GetProperty("StdDev"+propName).SetValue(result, stdDev);
                            break;
                        }
                        case int _:
                        {
                            // Integer values are widened to double before storing, and Average on
                            // int or long already returns a double.
                            var values = dataPackages.Select(package => (int) prop.GetValue(package));
                            double max = values.Max();
                            double min = values.Min();
                            double avg = values.Average();
                            var stdDev = Math.Sqrt(values.Select(value => Math.Pow(value - avg, 2)).Sum()/valuesPresentPackages);
                                
                            result.GetType().GetProperty("Max"+propName).SetValue(result, max);
                            result.GetType().GetProperty("Min"+propName).SetValue(result, min);
                            result.GetType().GetProperty("Avg"+propName).SetValue(result, avg);

                            result.GetType().GetProperty("StdDev"+propName).SetValue(result, stdDev);
                            break;
                        }
                        case long _:
                        {
                            var values = dataPackages.Select(package => (long) prop.GetValue(package));
                            double max = values.Max();
                            double min = values.Min();
                            double avg = values.Average();
                            var stdDev = Math.Sqrt(values.Select(value => Math.Pow(value - avg, 2)).Sum()/valuesPresentPackages);
                                
                            result.GetType().GetProperty("Max"+propName).SetValue(result, max);
                            result.GetType().GetProperty("Min"+propName).SetValue(result, min);
                            result.GetType().GetProperty("Avg"+propName).SetValue(result, avg);

                            result.GetType().GetProperty("StdDev"+propName).SetValue(result, stdDev);
                            break;
                        }
                        case bool _:
                        {
                            // Percentage of packages where the flag is true: 3 true out of 4
                            // packages gives 75.0.
                            var trueCount = dataPackages.Select(package => (bool) prop.GetValue(package))
                                .Where(value => value).Count();
                            var percTime = 100.0 * trueCount / valuesPresentPackages;

                            result.GetType().GetProperty("PercTime"+propName).SetValue(result, percTime);
                            break;
                        }
                        case string _:
                        {
                            // Distinct non-null strings joined by commas in first-seen order: "a",
                            // "b", "a", null gives "a,b".
                            var grouped = string.Join(",", dataPackages.Select(package => (string) prop.GetValue(package))
                                .Where(value => value != null).Distinct());
                            
                            result.GetType().GetProperty("Grouped"+propName).SetValue(result, grouped);
                            break;
                        }
                        case DateTime _:
                        {
                            // Distinctness is decided on the DateTime values before formatting
                            // with TouchpointAnalyticsClientConstants.DateFormat in the invariant
                            // culture, so instants that differ but format alike all appear.
                            var grouped = string.Join(",", dataPackages.Select(package => (DateTime) prop.GetValue(package))
                                .Where(value => true).Distinct().Select(value => value.ToString(TouchpointAnalyticsClientConstants.DateFormat, CultureInfo.InvariantCulture)));
                            
                            result.GetType().GetProperty("Grouped"+propName).SetValue(result, grouped);
                            break;
                        }
                        default:
                            throw new ArgumentException("Unknown type for property "+propName+" in data package");
                    }
                }
            }
            return result;
        }
    }
}
