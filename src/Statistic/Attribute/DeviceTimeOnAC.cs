/*
 * Computes what share of a time window the device spent on AC power, as a percentage. Calculate
 * reads logged charger records from the power-optimization file, sorts them and keeps those inside
 * the window. AppendStartTimeRecord and AppendEndTimeRecord then add synthetic boundary records,
 * and the walk over the list sums the connected minutes. With no records inside the window, the
 * last earlier record or the live power-line state decides the whole window. Minutes are divided
 * by the window length, clamped to 0–100 and rounded, and failures fall back to the live
 * power-line state.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PowerOptimizationUtils = TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils.PowerOptimizationUtils;
using PowerOptimizationAttr = TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils.PowerOptimizationUtils.PowerOptimizationAttr;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute
{
    public class DeviceTimeOnAC : StatisticsAttribute
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DeviceTimeOnAC));
        private const string ProviderName = "DeviceTimeOnAC";
        public DeviceTimeOnAC(string attrId)
        {
            AttributeId = attrId;
        }
        /// <summary>
        /// value must be a Dictionary&lt;string, object&gt; with DateTime StartTime and EndTime.
        /// The result is a boxed double, or the int 0 or 100 from the clamping and no-battery
        /// branches.
        /// </summary>
        public override object Calculate(List<JValue> elements, object value)
        {
            try
            {
                DateTime startDateTime, endDateTime;
                double result = 0.0;
                startDateTime = endDateTime = default(DateTime);
                bool isTodaysData = true;

                if (value != null)
                {
                    var timeWindow = (Dictionary<string, object>)value;
                    if (timeWindow.ContainsKey("StartTime"))
                    {
                        startDateTime = (DateTime)timeWindow["StartTime"];
                    }
                    if (timeWindow.ContainsKey("EndTime"))
                    {
                        endDateTime = (DateTime)timeWindow["EndTime"];
                    }

                    List<PowerOptimizationAttr> jsonData = JsonConvert.DeserializeObject<List<PowerOptimizationAttr>>(FileSystemUtils.ReadAllText(PowerOptimizationUtils.FileInfo.FullName, isTodaysData));

                    if (jsonData != null && jsonData.Count > 0)
                    {
                        // The helpers take neighbouring entries by index as the states just before
                        // and after the window, and the walk below needs the records in time
                        // order.
                        jsonData = jsonData.OrderBy(attr => attr.RecoredTime).ToList();

                        List<PowerOptimizationAttr> filtereddata = jsonData.Where(attr => (startDateTime <= attr.RecoredTime) && (attr.RecoredTime <= endDateTime)).ToList();
                        if (filtereddata != null)
                        {
                            if (filtereddata.Count > 0)
                            {
                                PowerOptimizationAttr firstRecord = null, lastRecord = null;
                                // Afterwards filtereddata runs from StartTime to EndTime.
                                // firstRecord is its earliest connected entry before the end
                                // record was added, or null when there is none, which leaves the
                                // result at 0.
                                AppendStartTimeRecord(jsonData, ref firstRecord, ref filtereddata, startDateTime);
                                AppendEndTimeRecord(jsonData, ref lastRecord, ref filtereddata, endDateTime);

                                if (firstRecord != null)
                                {
                                    // connected is the state the walk waits for. It starts true so
                                    // that the first connected record opens an on-AC interval, and
                                    // it flips at each state change.
                                    bool connected = firstRecord.ChargerConnected;
                                    DateTime intervalStart = firstRecord.RecoredTime;

                                    // Example: window 10:00–11:00 with records 09:50 off, 10:10 on
                                    // and 10:40 off gets synthetic records 10:00 off and 11:00
                                    // off. 10:00 lies before intervalStart 10:10 and is skipped.
                                    // 10:10 opens the interval, and 10:40 off adds 30 minutes. At
                                    // 11:00 connected is true, so nothing is added. 30 of 60
                                    // minutes gives 50 percent.
                                    foreach (PowerOptimizationAttr record in filtereddata)
                                    {
                                        // An on-AC interval still open at EndTime (connected
                                        // false) is closed and counted here.
                                        if (endDateTime == record.RecoredTime)
                                        {
                                            if (!connected)
                                            {
                                                result += (record.RecoredTime - intervalStart).TotalMinutes;
                                            }
                                        }
                                        else if (record.RecoredTime >= intervalStart && connected == record.ChargerConnected)
                                        {
                                            // Records that repeat the current state are skipped,
                                            // so an interval runs from the first record of a run.
                                            // An off record that matches closes the on-AC interval
                                            // and adds its length.
                                            if (!record.ChargerConnected)
                                            {
                                                result += (record.RecoredTime - intervalStart).TotalMinutes;
                                            }
                                            connected = !record.ChargerConnected;
                                            intervalStart = record.RecoredTime;

                                        }

                                    }
                                }
                            }
                            else
                            {
                                // filtered Data is empty, Need to get previous record, and calculate OnAc for that time !.
                                filtereddata = jsonData.Where(attr => attr.RecoredTime <= startDateTime).ToList();
                                // With nothing logged inside the window, the state of the last
                                // record before StartTime is taken to hold throughout: the whole
                                // window counts if it was connected, and nothing counts otherwise.
                                if (filtereddata != null && filtereddata.Count > 0)
                                {
                                    PowerOptimizationAttr record = filtereddata.LastOrDefault();
                                    if (record.ChargerConnected)
                                    {
                                        result = (endDateTime - startDateTime).TotalMinutes;
                                    }
                                }
                                else
                                {
                                    result = GetDefaultDeviceTimeOnAC(startDateTime, endDateTime);
                                }
                            }
                        }
                    }
                    else
                    {
                        result = GetDefaultDeviceTimeOnAC(startDateTime, endDateTime);
                    }
                    // Minutes become a percentage of the window, e.g. 45 of 60 gives 75.
                    result = (result/((endDateTime - startDateTime).TotalMinutes))*100.0;

                    // A zero-length window, as when both keys are missing, gives NaN or infinity
                    // here. Such values and negatives are logged and reported as 0.
                    if (result < 0.0 || Double.IsNaN(result) || Double.IsInfinity(result) || Double.IsNegativeInfinity(result) || Double.IsPositiveInfinity(result))
                    {
                        EventLogUtils.WriteEntryInEvents(string.Format("Start Time : '{0}'.\n End Time : '{1}'.\nDeviceOnCharger value : {2}", startDateTime, endDateTime, result), System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.SystemMonitor_Fetching_Zero_DeviceOnCharger_Error, ProviderName, System.Diagnostics.EventLogEntryType.Error);
                        return (0);
                    }
                    if (result > 100.0)
                    {
                        EventLogUtils.WriteEntryInEvents(string.Format("Start Time : '{0}'.\n End Time : '{1}'.\nDeviceOnCharger value : {2}", startDateTime, endDateTime, result), System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.SystemMonitor_Fetching_MoreThan_100_DeviceOnCharger_Error, ProviderName, System.Diagnostics.EventLogEntryType.Error);
                        return (100);

                    }

                    return Math.Round(result, 2);
                }
                else throw new Exception("Value is NULL,so fetching System is connected to AC or Batetry");
            }
            catch (Exception ex)
            {
                // Any failure lands here, including a null or wrongly typed value or a throwing
                // file read. Battery devices fall back to the live power-line state, giving 100 or
                // 0, and others report 100.
                if (PowerOptimizationUtils.IsDeviceWithBattery)
                {
                    LOG.Info($"Error While Fetching 'DeviceTimeOnAC'.\n Ex: {ex}");
                    return (GetDefaultDeviceTimeOnAC(null, null));
                }
                else
                {
                    return 100;
                }
            }
            
        }

        /// <summary>
        /// Adds a record at endDateTime using the state of the record after the last one in the
        /// window, or that record's own state if it is the newest.
        /// </summary>
        private static void AppendEndTimeRecord(List<PowerOptimizationAttr> attrs, ref PowerOptimizationAttr lastRecord, ref List<PowerOptimizationAttr> filtereddata, DateTime endDateTime)
        {
            try
            {
                lastRecord = filtereddata.LastOrDefault();
                if (lastRecord != null)
                {
                    int index = attrs.IndexOf(lastRecord);
                    if (index >= 0 && attrs.Count > index)
                    {
                        // Example: a last in-window record at 10:40 off, a next record at 11:20 on
                        // and a window ending at 11:00 give an on record at 11:00.
                        if (attrs.Count - 1 > index)
                        {
                            filtereddata.Insert(filtereddata.Count, new PowerOptimizationAttr
                            {
                                ChargerConnected = attrs[index + 1].ChargerConnected,
                                RecoredTime = endDateTime
                            });
                        }
                        else
                        {
                            filtereddata.Insert(filtereddata.Count, new PowerOptimizationAttr
                            {
                                ChargerConnected = attrs[index].ChargerConnected,
                                RecoredTime = endDateTime
                            });
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, and Calculate continues with filtereddata as
                // far as it got.
                EventLogUtils.WriteEntryInEvents("Error while Appending EndTimeRecord in Filtered-List.\n Ex: " + ex, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.SystemMonitor_Fetching_DeviceOnCharger_Error, ProviderName, System.Diagnostics.EventLogEntryType.Error);
            }

        }

        /// <summary>
        /// Inserts a record at StartTime carrying the state in force before the window. It then
        /// repoints firstRecord at the earliest connected entry, which is where the walk's first
        /// on-AC interval begins.
        /// </summary>
        private static void AppendStartTimeRecord(List<PowerOptimizationAttr> attrs, ref PowerOptimizationAttr firstRecord, ref List<PowerOptimizationAttr> filtereddata, DateTime startDateTime)
        {
            try
            {
                firstRecord = filtereddata.FirstOrDefault();
                if (firstRecord != null)
                {
                    int index = attrs.IndexOf(firstRecord);
                    if (index > 0)
                    {
                        filtereddata.Insert(0, new PowerOptimizationAttr
                        {
                            ChargerConnected = attrs[index - 1].ChargerConnected,
                            RecoredTime = startDateTime
                        });
                    }
                    else
                    {
                        // When the first in-window record is also the oldest, the opposite of its
                        // state is assumed so that it counts as a state change; e.g. 10:10 on
                        // yields 10:00 off.
                        filtereddata.Insert(0, new PowerOptimizationAttr
                        {
                            ChargerConnected = (!(attrs[0].ChargerConnected)),
                            RecoredTime = startDateTime
                        });
                    }
                    // This can be the synthetic record: if the state before the window was on, AC
                    // time counts from StartTime.
                    firstRecord = filtereddata.FirstOrDefault(data => data.ChargerConnected);
                }
            }
            catch (Exception ex)
            {
                EventLogUtils.WriteEntryInEvents("Error while Appending StartTimeRecord in Filtered-List.\n Ex: " + ex, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.SystemMonitor_Fetching_DeviceOnCharger_Error, ProviderName, System.Diagnostics.EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Uses only the live power-line state. When it is Online, it returns the window length in
        /// minutes, which Calculate turns into 100 percent, or 100 when no window is given.
        /// Otherwise, or on error, it returns 0.
        /// </summary>
        private double GetDefaultDeviceTimeOnAC(DateTime? startDateTime, DateTime? endDateTime)
        {
            double result = 0.0;
            try
            {
                if (SystemInformation.PowerStatus.PowerLineStatus.Equals(PowerLineStatus.Online))
                {
                    if (startDateTime.HasValue && endDateTime.HasValue)
                    {
                        result = ((endDateTime.Value - startDateTime.Value).TotalMinutes);
                    }
                    else
                    {
                        result = 100;
                    }
                }
            }
            catch { }
            return result;
        }

        public override string AttributeId { get; }
    }
}
