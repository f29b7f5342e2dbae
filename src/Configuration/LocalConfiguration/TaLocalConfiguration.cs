/*
 * Holds one lazily created set of local overrides read from an encrypted JSON file in the common
 * data folder, which FindToken in TaConfigurationFile consults when LocalConfigurationEnabled is
 * true. The file is read once, on the first Instance call; after that every change goes to the
 * in-memory LocalConfigurationProperties and is written straight back by SaveFile, so memory and
 * disk agree as long as no save fails. Lookups match an override by exact name and use the first
 * match.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using log4net;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration.LocalConfiguration
{
    public class TaLocalConfiguration
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TaLocalConfiguration));
        /// <summary>
        /// Lazy's default mode runs the constructor once across threads; if LoadFile throws, that
        /// exception is cached and rethrown on every later Instance call.
        /// </summary>
        private static Lazy<TaLocalConfiguration> _instance = new Lazy<TaLocalConfiguration>(() => new TaLocalConfiguration());
        private LocalConfigurationProperties localConfigurationProperties;

        private TaLocalConfiguration()
        {
            LoadFile();
        }

        /// <summary>
        /// Will load the local configuration file and map to the properties variable.
        /// If something goes wrong in this operation an exception will be thrown.
        /// </summary>
        private void LoadFile()
        {
            var localConfigurationFile = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, TouchpointAnalyticsClientConstants.LocalConfigurationName);
            try
            {
                // A missing file is not an error: an empty, disabled configuration is used and
                // nothing is written until the first change.
                if (File.Exists(localConfigurationFile))
                {
                    // The file holds encrypted text; DecryptString must succeed and the result
                    // must be JSON matching LocalConfigurationProperties, otherwise the wrapped
                    // exception below is thrown with the original as its inner exception.
                    var json = CryptoUtils.DecryptString(File.ReadAllText(localConfigurationFile));
                    localConfigurationProperties = JsonConvert.DeserializeObject<LocalConfigurationProperties>(json);
                    LOG.Info("Custom Client properties file loaded");
                }
                else
                {
                    localConfigurationProperties = new LocalConfigurationProperties();
                    LOG.Info("Custom Client properties file was not found");
                }
            }
            catch (Exception ex)
            {
                var message = "Error loading " + localConfigurationFile + " file. Message: " + ex.Message;
                LOG.Error(message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Will save the local configuration file on disk using the 
        /// properties. It will throw an exception on failure
        /// </summary>
        private void SaveFile()
        {
            var localConfigurationFile = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, TouchpointAnalyticsClientConstants.LocalConfigurationName);
            try
            {
                // CreateText overwrites any existing file, so the whole property set is written
                // every time, encrypted with the CryptoUtils counterpart of the decryption used in
                // LoadFile.
                using (var file = File.CreateText(localConfigurationFile))
                {
                    file.AutoFlush = true;
                    var json = JsonConvert.SerializeObject(localConfigurationProperties);
                    json = CryptoUtils.EncryptString(json);
                    file.Write(json);
                    file.Close();
                }
            }
            catch (Exception ex)
            {
                var message = "Error saving " + localConfigurationFile + " file. Message: " + ex.Message;
                LOG.Error(message);
                throw new Exception(message, ex);
            }
        }

        public static TaLocalConfiguration Instance()
        {
            return _instance.Value;
        }

        /// <summary>
        /// Names are compared with ordinal, case-sensitive string equality, so "Foo" and "foo" are
        /// different overrides.
        /// </summary>
        public bool ContainsConfigurationOverride(string pConfigurationName)
        {
            return localConfigurationProperties.ConfigurationOverrides.FirstOrDefault(conf => conf.Configuration == pConfigurationName) != null;
        }

        public ConfigurationOverride GetConfiguration(string pConfigurationName)
        {
            return localConfigurationProperties.ConfigurationOverrides.FirstOrDefault(conf => conf.Configuration == pConfigurationName);
        }

        /// <summary>
        /// Returns null both for an unknown name and for an override whose value is null;
        /// ContainsConfigurationOverride tells the two apart.
        /// </summary>
        public object GetConfigurationValue(string pConfigurationName)
        {
            object result = null;
            var configuration = localConfigurationProperties.ConfigurationOverrides.FirstOrDefault(conf => conf.Configuration == pConfigurationName);
            if (configuration != null)
            {
                result = configuration.Value;
            }
            return result;
        }

        /// <summary>
        /// An existing entry keeps its position and only its value changes; a new name is appended.
        /// Either way the file is rewritten, and a failed save throws while the change stays in
        /// memory.
        /// </summary>
        public void AddOrUpdateConfigurationValue(string pConfigurationName, object pConfigurationValue)
        {
            var configuration = localConfigurationProperties.ConfigurationOverrides.FirstOrDefault(conf => conf.Configuration == pConfigurationName);
            if (configuration != null)
            {
                configuration.Value = pConfigurationValue;
            }
            else
            {
                localConfigurationProperties.ConfigurationOverrides.Add(new ConfigurationOverride()
                {
                    Configuration = pConfigurationName,
                    Value = pConfigurationValue
                });
            }

            SaveFile();
        }

        /// <summary>
        /// An unknown name is a no-op and causes no write.
        /// </summary>
        public void RemoveConfiguration(string pConfigurationName)
        {
            var configuration = localConfigurationProperties.ConfigurationOverrides.FirstOrDefault(conf => conf.Configuration == pConfigurationName);
            if (configuration != null)
            {
                localConfigurationProperties.ConfigurationOverrides.Remove(configuration);
                SaveFile();
            }
        }

        /// <summary>
        /// The setter saves immediately, even when the value is unchanged.
        /// </summary>
        public bool LocalConfigurationEnabled
        {
            get { return localConfigurationProperties.LocalConfigurationEnabled; }
            set
            {
                localConfigurationProperties.LocalConfigurationEnabled = value;
                SaveFile();
            }
        }
    }
}
