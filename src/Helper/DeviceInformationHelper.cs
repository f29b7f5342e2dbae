/*
 * Decides whether a data provider may collect data right after the machine restarts or resumes
 * from sleep or hibernation. The static constructor reads the "dataCollector" configuration object
 * once, and CanCollectDataOnRestartOrResume then applies it in order: a provider with no
 * restriction passes at once, then too short a system uptime blocks, then too recent a resume
 * blocks. A check that throws is logged and treated as permission to collect.
 */
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    public sealed class DeviceInformationHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DeviceInformationHelper));

        /// <summary>
        /// These three fields are set only by the static constructor and are shared by every
        /// instance.
        /// </summary>
        private static readonly TaConfigurationFile _taConfiguration = null;
        private static readonly string _className = null;
        private static readonly DataCollectorConfiguration _dataCollectorConfig = null;

        static DeviceInformationHelper()
        {
            _className = typeof(DeviceInformationHelper).Name;
            _taConfiguration = TaConfigurationFile.Instance;

            // A missing "dataCollector" entry becomes an empty string, which Json.NET deserializes
            // to null, so the default configuration object is used and the field is not null
            // afterwards.
            _dataCollectorConfig = JsonConvert.DeserializeObject<DataCollectorConfiguration>(_taConfiguration.ReadObject("dataCollector")?.ToString() ?? string.Empty) ?? new DataCollectorConfiguration();
            LOG.Debug($"DataCollection will delayed in case of Restart/Resume by elapsed time : '{_dataCollectorConfig?.ElapsedTime:c}'");
            LOG.Debug($"DataCollector Config status : '{_dataCollectorConfig?.Enable}'");
        }

        public DeviceInformationHelper()
        {
        }

        public bool CanCollectDataOnRestartOrResume(string providerName)
        {
            try
            {
                // if data collector is disabled or the provider is not listed, collect without delay
                if(DataCollectorAllowedForProvider(providerName))
                {
                    return true;
                }

                // check device just waked up or not, if device waked up, skip this entire call
                if (_dataCollectorConfig.ElapsedTime > GetDeviceUpTime())
                {
                    LOG.Debug($"Device just woke up, uptime is less than '{_dataCollectorConfig?.ElapsedTime:c}'");
                    return false;
                }

                // Check for last device resume (Sleep/Hibernate), if last resume within the elapsed time don't entertain data collection
                if (!CanCollectDataOnDeviceResume())
                {
                    return false;
                }
            }
            catch(Exception ex)
            {
                // Any failure in the checks falls through to the final return, so an error here
                // allows collection.
                LOG.Debug($"Error while fetching {_className}::CanCollectDataAfterWakeUp. Exception : {ex.Message}");
            }

            return true;
        }

        public bool CanCollectDataOnDeviceResume()
        {
            try
            {
                var lastResumeState = PowerOptimizationUtils.LastDeviceResumeAttribute;

                // Only a last power event recorded as a resume can block collection; a missing
                // record or any other power mode allows it.
                if (lastResumeState != null && lastResumeState.PowerMode == PowerModes.Resume)
                {
                    var currentTime = DateTime.Now;
                    // Example: a resume at 09:00 with ElapsedTime of 15 minutes gives 09:15, so a
                    // call at 09:10 returns false and one at 09:15 or later returns true.
                    var nextCollectionTime = lastResumeState.RecoredTime.Add(_dataCollectorConfig.ElapsedTime);

                    if (currentTime < nextCollectionTime)
                    {
                        LOG.Debug($"Device is resume at '{lastResumeState.RecoredTime}' next data will collect after '{nextCollectionTime}'");
                        return false;
                    }
                }
            }
            catch(Exception ex)
            {
                LOG.Debug($"Error while fetching {_className}::CanCollectDataAfterWakeUp. Exception : {ex.Message}");
            }
            return true;
        }

        public TimeSpan GetDeviceUpTime()
        {
            // TickCount is the system tick count as a signed int; read as unsigned it stays
            // positive for about 49.7 days of uptime instead of turning negative after 24.9.
            return TimeSpan.FromMilliseconds((uint)Environment.TickCount);
        }

        private bool DataCollectorAllowedForProvider(string providerName)
        {
            // Returns true, meaning no delay applies, when the collector is disabled or the
            // provider is not in ProviderAllowed. The provider name is lower-cased before the
            // lookup.
            if (!_dataCollectorConfig.Enable || !_dataCollectorConfig.ProviderAllowed.Contains(providerName?.ToLower()))
            {
                return true;
            }

            return false;
        }
    }
}
