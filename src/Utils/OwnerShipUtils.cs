/*
 * Decides which data providers may report, from device-ownership and consent settings. Two
 * properties read small JSON override files from the common data folder and fall back to other
 * values when a file is absent or unreadable; two more combine a configured default with stored
 * user consent. GetDepolyerConsent folds these into one ConsentEnum, and GetProviderHasConsent
 * maps that enum and a provider name to yes or no, using the configured blacklist in the
 * restricted case. Every member is static and re-reads its settings on each access, so nothing is
 * cached between calls.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public sealed class OwnerShipUtils
    {
        /// <summary>
        /// Shared configuration instance, read for the byod, deviceHealth and swInventory defaults.
        /// </summary>
        static TaConfigurationFile ConfigurationFile = TaConfigurationFile.Instance;
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OwnerShipUtils));
        /// <summary>
        /// Used alongside log4net so that override-file parse failures also show up as Windows
        /// events with their own codes.
        /// </summary>
        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(OwnerShipUtils));

        /// <summary>
        /// The override file wins when present; if it is missing, or reading or parsing it throws,
        /// the configured default is used, so a broken file falls back to configuration rather than
        /// to false.
        /// </summary>
        public static Boolean IsDeviceBYOD
        {
            get
            {
                try
                {
                    FileInfo file = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "changedeviceownership.json"));
                    if (file.Exists)
                    {
                        // Only the "byod" token is read; the rest of the file is ignored.
                        bool isDeviceByod =
                            Convert.ToBoolean(
                                TouchpointAnalyticsClientJsonConverter.FindToken(File.ReadAllText(file.FullName), "byod"));

                        LOG.Info("BYOD setting of the device found and it is set to: " + isDeviceByod);

                        return isDeviceByod;
                    }

                    LOG.Info("'changedeviceownership.json' configuration file does not exist.");
                }
                catch (Exception ex)
                {
                    string msg = "Error occurred while extracting data for Device Ownership configuration: " + ex.Message;
                    LOG.Error(msg, ex);
                    _logManager.LogWindowsEventError(msg, WindowsEventCodes.WebHistory_ErrorParsingBYODConfig);
                }

                // Reached both when the file does not exist and after a caught error.
                return Convert.ToBoolean(ConfigurationFile.ReadBool("cccConfigDefaults.byod"));
            }
        }

        /// <summary>
        /// Unlike IsDeviceBYOD there is no configured fallback: a missing or unreadable policy file
        /// means tracking is off.
        /// </summary>
        public static Boolean IsWebHistoryTrackingEnabled
        {
            get
            {
                try
                {
                    FileInfo file = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "changewebhistorypolicy.json"));
                    if (file.Exists)
                    {
                        bool isWebHistoryTrackingEnabled =
                            Convert.ToBoolean(
                                TouchpointAnalyticsClientJsonConverter.FindToken(File.ReadAllText(file.FullName), "allow_web_history_tracking"));

                        LOG.Info("Allow Web History Data collection setting found and it is set to: " + isWebHistoryTrackingEnabled);

                        return isWebHistoryTrackingEnabled;
                    }

                    LOG.Info("'changewebhistorypolicy.json' configuration file does not exist.");
                }
                catch (Exception ex)
                {
                    string msg = "Error occurred while extracting data for Web History policy configuration: " + ex.Message;
                    LOG.Error(msg, ex);
                    _logManager.LogWindowsEventError(msg, WindowsEventCodes.WebHistory_ErrorParsingWebBrowserHistoryConfig);
                }

                return false;
            }
        }

        /// <summary>
        /// Checks for DeviceHealth user-Consent, if the konsent is not set, Value of CCC config-defaul.deviceHealth will be the default state of the consent, either "1/0".
        /// Based on the default value of DeviceHealth consent, reads the user-consent.
        /// </summary>
        public static bool HasDeviceHealthConsent
        {
            get
            {
                // The configuration default and the stored consent are both read again on every
                // get.
                bool defaultConsent = Convert.ToBoolean(ConfigurationFile.ReadBool("cccConfigDefaults.deviceHealth"));
                return ConsentConfigurationFile.GetConsent("deviceHealth", defaultConsent);
            }
        }

        /// <summary>
        /// Checks for SoftwareInventory user-Consent, if the konsent is not set, Value of CCC config-defaul.swInventory will be the default state of the consent, either "1/0".
        /// Based on the default value of SoftwareInventory consent, reads the user-consent.
        /// </summary>
        public static bool HasSoftwareInventoryConsent
        {
            get
            {
                bool defaultConsent = Convert.ToBoolean(ConfigurationFile.ReadBool("cccConfigDefaults.swInventory"));
                // The consent key is "softwareInventory" while the configuration key is
                // "swInventory"; the two names are not interchangeable.
                return ConsentConfigurationFile.GetConsent("softwareInventory", defaultConsent);
            }
        }

        /// <summary>
        /// Reads the blacklisted providers from the configuration.
        /// </summary>
        public static List<string> BlackListProviders
        {
            get
            {
                // A null or empty result is treated the same way by
                // GetBlackListProviderHasConsent: nobody is blacklisted.
                return TaConfigurationFile.Instance.ReadList<string>("blacklistByodProvider");
            }
        }

        /// <summary>
        /// Checks the provider name with blacklisted providers array
        /// </summary>
        /// <param name="providerName">Provider to check</param>
        /// <returns>True/False</returns>
        static bool GetBlackListProviderHasConsent(string providerName)
        {
            var blackList = BlackListProviders;
            // Consent is refused only when the list is non-empty and holds the exact name; List
            // Contains compares case-sensitively, so with ["Battery"] the name "Battery" gets
            // false but "battery" gets true.
            return !((blackList != null && blackList.Count > 0 && blackList.Contains(providerName)));
        }

        /// <summary>
        /// Gets Policy Settings for Depolyer
        /// </summary>
        /// <returns> consentEnum </returns>
        public static ConsentEnum GetDepolyerConsent()
        {
            // Checks run in priority order: no device-health consent disables everything, even on
            // a BYOD device; after that, missing software-inventory consent or a BYOD device
            // restricts to the blacklist; only when all pass are all providers enabled.
            if (HasDeviceHealthConsent == false)
                return ConsentEnum.DisableAllProvider;
            else if (HasSoftwareInventoryConsent == false)
                return ConsentEnum.RestrictBlackListProvider;
            else if (IsDeviceBYOD)
                return ConsentEnum.RestrictBlackListProvider;
            else
                return ConsentEnum.EnableAllProvider;
        }

        /// <summary>
        /// Gets Policy Settings for Sending Provider's OWNERSHIP status and return the consent value for each provider
        /// </summary>
        /// <returns> consentEnum </returns>
        public static bool GetProviderHasConsent(ConsentEnum consentEnum, string providerName)
        {
            bool providerHasConsent = false;
            // Null becomes empty so the EndsWith calls below cannot throw.
            if (string.IsNullOrEmpty(providerName)) providerName = string.Empty;
            // Strips the suffix so names match blacklist entries, e.g. "BatteryHealthProvider"
            // becomes "BatteryHealth"; Replace removes every occurrence of both words, not only
            // the ending.
            if (providerName.EndsWith("Provider") || providerName.EndsWith("DataClass")) providerName = providerName.Replace("Provider", string.Empty).Replace("DataClass", string.Empty);

            switch (consentEnum)
            {
                case ConsentEnum.RestrictBlackListProvider:
                    providerHasConsent = GetBlackListProviderHasConsent(providerName);
                    break;
                case ConsentEnum.EnableAllProvider:
                    providerHasConsent = true;
                    break;
                case ConsentEnum.DisableAllProvider:
                // BetaVersion and any value without a case, including 0, land here and get no
                // consent.
                default:
                    providerHasConsent = false;
                    break;
            }
            return providerHasConsent;
        }

        /// <summary>
        /// Gets Policy Settings for Sending Provider's OWNERSHIP status and return the consent value for each provider
        /// </summary>
        /// <returns>Bool 1/0</returns>
        public static bool GetProviderHasConsent(string providerName)
        {
            bool providerHasConsent = false;
            try
            {
                // Any exception, including one while reading the deployer consent, is logged and
                // leaves the result false, so a failure means the provider does not send.
                providerHasConsent = GetProviderHasConsent(TaInstallerUtils.HasDeployerConsent, providerName);
                LOG.Debug(string.Format("Provider [{0}] has Consent value : \"{1}\"", providerName, providerHasConsent));
            }
            catch (Exception ex)
            {
                LOG.Error("Error while getting consent for Provider \"" + providerName + "\".\nEx: " + ex);
            }
            return providerHasConsent;
        }

        /// <summary>
        /// Consents Type.
        /// </summary>
        public enum ConsentEnum
        {
            /// <summary>
            /// Values start at 1, so default(ConsentEnum) is no named member and is treated as no
            /// consent.
            /// </summary>
            DisableAllProvider = 1,
            EnableAllProvider = 2,
            RestrictBlackListProvider = 3,
            BetaVersion = 4
        }
    }
}
