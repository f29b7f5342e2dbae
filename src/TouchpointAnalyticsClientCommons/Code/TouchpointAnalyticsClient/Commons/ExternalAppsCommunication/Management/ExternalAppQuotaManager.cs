using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Management
{
    /// <summary>
    /// Tracks bytes written per external app against per-app limits taken from configuration.
    /// </summary>
    public static class ExternalAppQuotaManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ExternalAppQuotaManager));

        /// <summary>
        /// Usage is seeded from disk and limits are read once, both when the type is first used.
        /// </summary>
        private static ConcurrentDictionary<string, long> QuotaUsage { get; set; } = GetCurrentQuotaUsage();
        private static readonly Dictionary<string, long> QuotaLimits = GetQuotaLimits();
        /// <summary>
        /// Held while AddToQuota checks and increments, so two messages cannot both pass the check.
        /// </summary>
        private static readonly object _quotaMutex = new object();

        //returns the usage of the input app in SIZE s
        public static long GetAppQuotaUsage(string pAppName)
        {
            // An unknown app is registered at zero usage.
            return QuotaUsage.GetOrAdd(pAppName, 0);
        }
        
        //loads the size limits from the config file in bytes
        private static Dictionary<string, long> GetQuotaLimits()
        {
            Dictionary<string, long> sizeLimits = new Dictionary<string, long>();

            try
            {
                List<ConfigurationUtils.AppConfig> appConfigs = ConfigurationUtils.ParseExternalAppConfigs(
                    TaConfigurationFile.Instance.ReadList<string>("providers.HPApps.configs")
                );

                foreach (ConfigurationUtils.AppConfig appConfig in appConfigs)
                {
                    //value in config is in kilobytes, convert to bytes for ease of comparison
                    sizeLimits[appConfig.Name] = appConfig.MaxCollectionSize * 1024;
                }
            }
            catch (Exception e)
            {
                LOG.Error("Unable to gather external app quota limit information: " + e.Message);
            }

            return sizeLimits;
        }

        //returns the number of bytes that have been written for each external app. If there's no file or the file is empty the result will be 0
        private static ConcurrentDictionary<string, long> GetCurrentQuotaUsage()
        {
            ConcurrentDictionary<string, long> diskUse = new ConcurrentDictionary<string, long>();

            try
            {
                DirectoryInfo dataclassFolder = new DirectoryInfo(ExternalAppsConstants.DATACLASS_BASE_FOLDER);

                if (dataclassFolder.Exists)
                {
                    // Each subdirectory name is taken as an app name, and only its *.json files
                    // are counted.
                    foreach (DirectoryInfo appDir in dataclassFolder.EnumerateDirectories())
                    {
                        long appFolderLength = 0;

                        //list the files and calculate the total sum of the filesizes
                        foreach (FileInfo file in appDir.EnumerateFiles("*.json"))
                        {
                            appFolderLength += file.Length;
                        }

                        //save the accumulated size for this app's CDIPP dir
                        diskUse[appDir.Name] = appFolderLength;
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Error("Unable to gather external app quota usage information: " + e.Message);
            }

            return diskUse;
        }

        //adds the input message onto the quota usage in SIZE CHARS, equivalent to size bytes. Returns whether the message will exceed it's quota
        public static bool AddToQuota(string pAppName, string message)
        {
            // An app with no configured limit throws rather than being treated as unlimited.
            if (!QuotaLimits.ContainsKey(pAppName))
            {
                throw new KeyNotFoundException("Application " + pAppName + " missing from configuration");
            }

            lock (_quotaMutex)
            {
                //if the resulting message won't exceed quota, increment the usage.
                if (GetAppQuotaUsage(pAppName) + message.Length < QuotaLimits[pAppName])
                {
                    QuotaUsage[pAppName] += message.Length;
                    LOG.Info($"Updated quota usage for {pAppName}: using {QuotaUsage[pAppName]}kb of {QuotaLimits[pAppName]}kb");
                    return true;
                }
                else
                {
                    LOG.Warn($"Adding message recieved from {pAppName} would exceed its quota: {pAppName} is using {QuotaUsage[pAppName]}kb of {QuotaLimits[pAppName]}kb of its limit.");
                    return false;
                }
            }
        }

        /// <summary>
        /// Keeps every app key and zeroes its count. Limits are untouched.
        /// </summary>
        public static void ResetQuotaUsage()
        {
            //reset all counts to 0
            foreach (var quota in QuotaUsage)
            {
                QuotaUsage[quota.Key] = 0;
            }
        }

        /// <summary>
        /// Replaces the whole map with a fresh disk count. Apps with no folder drop out and come
        /// back at 0 on their next lookup.
        /// </summary>
        public static void RecountQuotaUsage()
        {
            QuotaUsage = GetCurrentQuotaUsage();
        }
    }
}
