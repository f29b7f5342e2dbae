using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    /// <summary>
    /// Throttle Service Handler Class
    /// </summary>
    public sealed class ThrottleServiceHandler : ThrottleAbstractHandler
    {
        #region Fields

        /// <summary>
        /// Property for Logging framework
        /// </summary>
        protected override ILog LOG
        {
            get
            {
                return LogManager.GetLogger(typeof(ThrottleServiceHandler));
            }
        }

        /// <summary>
        /// Property of CallerProcess Name
        /// </summary>
        protected override string CallerExeName
        {
            get
            {
                return TouchpointAnalyticsClientConstants.ServiceExeName?.Replace("exe", string.Empty)?.Replace(@".", string.Empty);
            }
        }

        /// <summary>
        /// Counter variable for Holding the Total ReSchedule Core Attempt
        /// </summary>
        private static int _coreReScheduleCounter;

        /// <summary>
        /// Namespace property of Provider Name
        /// </summary>
        public override string ProviderName { get; set; }

        /// <summary>
        /// Include Configurable Throttle Delay in Max Window Time for this session
        /// </summary>
        private bool _includeDelay;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor to set Core threshold property
        /// </summary>
        public ThrottleServiceHandler() : base(@"ProviderThrottle.taService")
        {
            ProviderName = CallerExeName;
        }

        #endregion

        #region public Methods

        /// <summary>
        /// Rescheduling method to method to reschedule a task in Core
        /// </summary>
        /// <param name="dateTime">Reference of scheduled time of task</param>
        /// <param name="finalHourOfDay">Absolute final time of processing</param>
        /// <param name="includeThrottleDelay">Include Configurable Throttle Delay in Max Window Time</param>
        /// <returns>Result in Boolean</returns>
        public bool ScheduleNextTimeRequired(ref DateTime dateTime, double finalHourOfDay, bool includeThrottleDelay)
        {
            try
            {
                if (ThrottleModel.Enable)
                {
                    //Set Flag from the forwarded value
                    _includeDelay = includeThrottleDelay;

                    // The counter is static, so attempts add up across every call and instance
                    // until a call ends without rescheduling, which resets it to zero.
                    if (++_coreReScheduleCounter <= ThrottleModel.RescheduleCoreAttempt
                        && CheckThrottleRequired())
                    {
                        // The time moves forward only while the machine reads as busy; once the
                        // attempt limit is passed, the method returns false and the counter
                        // restarts.
                        dateTime = dateTime.AddMinutes(ThrottleModel.RescheduleCoreTimeInMin);

                        // The limit is finalHourOfDay plus 12 hours within the day; e.g. 10 gives
                        // 22, so a time moved to 21:30 is accepted and 22:15 is not. Because only
                        // TimeOfDay is compared, a time that rolls past midnight reads as early
                        // and passes.
                        if (dateTime.TimeOfDay.TotalHours < (finalHourOfDay + 12))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // Any failure here falls through to the counter reset and returns false, so no
                // further postponement happens.
                LOG.Info($"Error while Schedule Core NextTime : '{dateTime}'.Error : {error}");
            }

            //Reset Total Retry Attempt counter
            _coreReScheduleCounter = 0;
            return false;
        }

        /// <summary>
        /// Successor Method to Check for Throttle eligibility
        /// </summary>
        /// <returns>True if resource hungry</returns>
        public override bool CheckThrottleRequired()
        {
            //Check Configurable Throttle Delay in Max Window Time for this session
            if (_includeDelay)
            {
                // With the delay flag set by ScheduleNextTimeRequired, the base class rule decides
                // and the CPU sample is not read.
                return base.CheckThrottleRequired();
            }

            var cpuUsedPer = ReadCPUUsage();
            LOG.Info($"CPU usage : '{cpuUsedPer}'");

            // The comparison is strict, so a reading equal to the threshold does not count as
            // busy.
            if (cpuUsedPer > ThrottleModel.MaxCPUThresholdPer)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Implementation Method to read CPU Usage
        /// </summary>
        /// <returns>CPU usage</returns>
        public override double ReadCPUUsage()
        {
            try
            {
                //Data resource for Service Sample Path
                var serviceSamplePath = new DirectoryInfo(Path.Combine(TouchpointAnalyticsClientConstants.ProviderDataFolderPath, "SystemStateMonitor"));
                if (serviceSamplePath.Exists)
                {
                    //Select Latest folder after Ordering on LastWriteTime
                    var latestServiceSample = serviceSamplePath?.GetDirectories()?.OrderByDescending(item => item.LastWriteTime)?.FirstOrDefault();
                    if (latestServiceSample != null && latestServiceSample.Exists)
                    {
                        var sampleFiles = latestServiceSample.GetFiles("*.csv", SearchOption.TopDirectoryOnly);
                        if (sampleFiles != null && sampleFiles.Length > 0)
                        {
                            //Select Latest File after Ordering on LastWriteTime
                            var latestSampleCsv = sampleFiles.OrderBy(item => item.LastWriteTime)?.LastOrDefault();

                            // Splitting on both CR and LF with empty entries removed handles CRLF
                            // or bare LF endings and skips blank lines.
                            var fileLines = FileSystemUtils.ReadLineWithPermission(latestSampleCsv)?.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries) ?? new string[] { };
                            var cpuValues = CpuDataSet(fileLines);

                            if (cpuValues != null && cpuValues.Count() > 0)
                            {
                                // This is the mean of up to five recent samples; e.g. 10, 20, 30,
                                // 40, 50 gives 30 before ConvertToValidCpuValue is applied.
                                return ConvertToValidCpuValue(cpuValues.Sum() / cpuValues.Count());
                            }
                        }
                        else
                        {
                            LOG.Info($"No sample(s) *.csv found at path '{latestServiceSample?.FullName}'.Return Default CPU usage '0'");
                        }
                    }
                    else
                    {
                        LOG.Info($"No sub-directory found at path '{serviceSamplePath?.FullName}'.Return Default CPU usage '0'");
                    }
                }
                else
                {
                    LOG.Info($"No Sample directory found at path '{serviceSamplePath?.FullName}'.Return Default CPU usage '0'");
                }
            }
            catch (Exception error)
            {
                LOG.Debug($"Error while calculating Cpu usage from Service for throttle.Return Default CPU usage '0'.{error.Message}");
            }

            // A missing folder, missing files, no parsable lines or an error all yield 0, which
            // never goes above the threshold, so processing is not postponed.
            return 0;
        }

        #endregion

        #region Private Method

        /// <summary>
        /// Method to read FileLines and Generate Dataset
        /// </summary>
        /// <param name="fileLines">Array of file Lines read</param>
        /// <returns>Dataset Object</returns>
        private IEnumerable<double> CpuDataSet(string[] fileLines)
        {
            var dataCollection = new List<double>();
            try
            {
                if (fileLines != null && fileLines.Length > 0)
                {
                    //Number of cpu points to collect from the latest lines
                    var cpuPoints = 5;

                    // Lines are walked from the end so the newest samples are collected first.
                    for (int lineIndex = fileLines.Length - 1; lineIndex >= 0; lineIndex--)
                    {
                        //Break on Collection of Expected cpu points
                        if (cpuPoints == dataCollection.Count)
                        {
                            break;
                        }

                        //Read Cpu value from current line and Add in collection
                        var fields = fileLines[lineIndex]?.Split(@",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                        // Only rows with at most four fields whose first field parses as a number
                        // are used; other lines, such as a header, are skipped without counting
                        // toward the five.
                        if (fields != null && fields.Length <= 4 && double.TryParse(fields[0], out double cpuValue))
                        {
                            dataCollection.Add(cpuValue);
                        }
                    }
                }
            }
            catch (Exception error)
            {
                LOG.Debug($"Error while generating Cpu Dataset.Error : {error}");
            }

            return dataCollection;
        }

        #endregion
    }
}
