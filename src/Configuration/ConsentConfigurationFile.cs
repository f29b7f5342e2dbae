/*
 * Decides whether consent features are enabled by reading a device-specific consent configuration.
 * That configuration is downloaded from an endpoint read from the registry, stored encrypted in
 * the common data folder, and replaced by configured defaults when the download fails. GetConsent
 * is the entry point: it calls DownloadConsentConfig, which under a lock checks the file's age,
 * resolves the device serial from an encoded cache file or the system, hashes it into the request
 * URL and writes the result. The static RefreshConfig flag makes the first check in each process
 * refetch an existing file; after that the file is refetched only once it is 24 hours old. The
 * serial cache is written only after a system lookup returns a usable value.
 */
using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.HttpInterface;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    /// <inheritdoc />
    /// <summary>
    /// Util interface for Getting Or Downloading the consentconfiguration file. 
    /// </summary>
    public sealed class ConsentConfigurationFile : IHttpInterface
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ConsentConfigurationFile));
        /// <summary>
        /// Used only by SaveDefaultConsent, to record a Windows event error when the defaults are
        /// written.
        /// </summary>
        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(ConsentConfigurationFile));
        /// <summary>
        /// Starts true so the first freshness check in a process treats an existing file as stale;
        /// CheckConsentConfigPresent clears it on its first run whether or not the file exists.
        /// </summary>
        private static bool RefreshConfig = true;

        #region Supported Sub Trees
        /// <summary>
        /// Age limit compared against the consent file's last write time; a file written 24 or more
        /// hours ago is fetched again.
        /// </summary>
        private const int ConfigFileRefreshHr = 24; // in Hours
        private const string ConsentConfigFile = "consentconfig.json";
        private const string SerialCacheFile = "serialcache.bin";
        private const string ConsentConfigApi = "/services/ccc-device-config/1.0/job/device/";

        public const string DEVICEHEALTH = "deviceHealth";
        public const string ANTIVIRUSFIREWALL = "antivirusFirewall";
        public const string SOFTWAREINVENTORY = "softwareInventory";
        public const string DEVICEHEALTHHEP = "deviceHealthHep";
        public const string PATCHMANAGEMENT = "patchManagement";
        public const string WEBAPPUSAGE = "webAppUsage";

        /// <summary>
        /// Shape of the serial cache: the serial in plain text plus its Base64 form, which
        /// GetCachingSerialNumber compares before accepting the cache.
        /// </summary>
        private class DeviceSerialHandler
        {
            public string SerialNumber { get; set; }

            public string EncodedSerialNumber { get; set; }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Builds a new FileInfo and refreshes it on every access, so Exists and LastWriteTime
        /// reflect the disk at that moment rather than an earlier snapshot.
        /// </summary>
        private static FileInfo ConsentConfigFileInfo
        {
            get
            {
                FileInfo consentConfigFile = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, ConsentConfigFile));
                consentConfigFile.Refresh();
                return consentConfigFile;
            }
        }

        private static FileInfo SerialCacheFileInfo
        {
            get
            {
                FileInfo serialCacheFile = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, SerialCacheFile));
                serialCacheFile.Refresh();
                return serialCacheFile;
            }
        }

        /// <summary>
        /// Prefers the cached serial and queries the system only when the cache is missing,
        /// unreadable or inconsistent. A usable system value is written back to the cache, while an
        /// empty or "not available" value throws, which DownloadConsentConfig answers by saving the
        /// defaults.
        /// </summary>
        public static string DeviceSerialNumber
        {
            get
            {
                string strDeviceSerial = string.Empty;
                try
                {
                    strDeviceSerial = GetCachingSerialNumber();
                    if (string.IsNullOrEmpty(strDeviceSerial))
                    {
                        // try get it from WMI now
                        strDeviceSerial = SystemInfoUtils.DeviceSerialNumber;
                        if (!string.IsNullOrEmpty(strDeviceSerial))
                        {
                            // Both sides are upper-cased, so "Not Available" or "NOT AVAILABLE"
                            // counts the same as the constant.
                            if(!strDeviceSerial.ToUpper().Equals(NOTAVAILABLE.ToUpper()))
                            {
                                SetCachingSerialNumber(strDeviceSerial);
                            }
                            else
                            {
                                throw new Exception("[" + NOTAVAILABLE + "]" + " Serial Number Found.");
                            }
                        }
                        else
                        {
                            throw new Exception("No Serial Number Found from WMI.");
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                return strDeviceSerial;
            }
        }

        public const string NOTAVAILABLE = "not available";

        /// <summary>
        /// Get to the check to See if the consent-config file is there or not. 
        /// </summary>
        private static bool CheckConsentConfigPresent
        {
            get
            {
                bool isPresent;
                try
                {

                    // The result is false when the file is absent, when it is at least
                    // ConfigFileRefreshHr hours old, or on the first check in the process, and
                    // false tells DownloadConsentConfig to fetch. For example, a file last written
                    // at 08:00 is still fresh at 07:59 the next day and stale from 08:00 on.
                    ConsentConfigFileInfo.Refresh();
                    // if it doesn't exist or 24 hours has passed after last write time then downloaded it
                    if (!ConsentConfigFileInfo.Exists)
                    {
                        // The file is about to be downloaded anyway, so clearing the flag keeps
                        // that new download from being forced again on the next call.
                        RefreshConfig = false; // False if file does not exist then no need to refresh it
                        isPresent = false;
                    }
                    else if (DateTime.Now.Ticks >= ConsentConfigFileInfo.LastWriteTime.AddHours(ConfigFileRefreshHr).Ticks || RefreshConfig)
                    {
                        RefreshConfig = false; // False after 1st download
                        isPresent = false;
                    }
                    else
                    {
                        isPresent = true;
                    }
                }
                catch (Exception e)
                {
                    LOG.Error("Error while checking ConsentConfig is Present or not \nException : " + e);
                    // Any failure while inspecting the file counts as not present, which leads to
                    // a download attempt.
                    return false;
                }


                return isPresent;
            }
        }

        /// <summary>
        ///     Get the endpoint to be used, read from the registry.
        /// </summary>
        private static string EndPointUrl
        {
            get
            {
                string strEndPoint = string.Empty;
                try
                {
                    strEndPoint = GetTAEndpointURL();
                    // Trailing slashes are stripped so that appending the API path, which starts
                    // with "/", gives a single separator; "abc//" becomes "abc". A null registry
                    // value makes EndsWith throw, which DownloadConsentConfig handles by saving
                    // the defaults.
                    while (strEndPoint.EndsWith("/"))
                    {
                        strEndPoint = strEndPoint.Remove(strEndPoint.Length - 1, 1);
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                return strEndPoint;
            }
        }
        #endregion

        #region util
        private static string GetTAEndpointURL()
        {
            // Reads the TAEndpointURL value from the agent subkey under the DAAS registry path in
            // HKEY_LOCAL_MACHINE.
            return RegistryUtils.ReadValue(Registry.LocalMachine,
                            TouchpointAnalyticsClientConstants.DAAS_REGISTRY_PATH + "\\IXVEVO Touchpoint Manager\\Agent", "TAEndpointURL");
        }
        /// <summary>
        /// Reads one line, Base64-decodes it to JSON and returns the serial only when it equals the
        /// decoded EncodedSerialNumber. A missing file, a mismatch or any decode or parse error
        /// yields an empty string, which makes DeviceSerialNumber query the system.
        /// </summary>
        private static string GetCachingSerialNumber()
        {
            string serialNumber = string.Empty;
            try
            {
                FileInfo serialcacheFile = SerialCacheFileInfo;
                DeviceSerialHandler DeviceSerial = new DeviceSerialHandler();
                if (serialcacheFile.Exists)
                {
                    string encodedJson = FileSystemUtils.ReadLine(SerialCacheFileInfo.FullName);
                    DeviceSerial = JsonConvert.DeserializeObject<DeviceSerialHandler>(CryptoUtils.Base64Decode(encodedJson));
                    if (DeviceSerial.SerialNumber.Equals(CryptoUtils.Base64Decode(DeviceSerial.EncodedSerialNumber)))
                    {
                        serialNumber = DeviceSerial.SerialNumber;
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Error(e);
            }

            return serialNumber.Trim();
        }

        /// <summary>
        /// Writes Base64 of the JSON holding the serial and Base64 of the serial, the inverse of
        /// GetCachingSerialNumber, and overwrites the file. Failures are only logged, so the caller
        /// still returns the serial it found.
        /// </summary>
        private static void SetCachingSerialNumber(string serialNumber)
        {
            try
            {
                FileInfo serialcacheFile = SerialCacheFileInfo;
                DeviceSerialHandler DeviceSerial = new DeviceSerialHandler();
                string encodedString = CryptoUtils.Base64Encode(serialNumber);
                DeviceSerial.SerialNumber = serialNumber;
                DeviceSerial.EncodedSerialNumber = encodedString;
                string encodedJSON = CryptoUtils.Base64Encode(JsonConvert.SerializeObject(DeviceSerial));
                FileSystemUtils.WriteLine(SerialCacheFileInfo, encodedJSON, false, false);
            }
            catch (Exception e)
            {
                LOG.Error(e);
            }
        }

        /// <summary>
        /// Function to download and save consent config file.
        /// </summary>
        private static object ConsentConfigLock = new object();
        /// <summary>
        /// Ensures a usable consent file exists and reports whether one does. A fresh file is kept
        /// as it is; otherwise the file is downloaded, or kept when the response is empty and a
        /// file already exists. Any exception along the way ends in SaveDefaultConsent overwriting
        /// the file with defaults, and its result is returned; that covers the serial, the URL, the
        /// request, JSON parsing and the logging of the values.
        /// </summary>
        private static bool DownloadConsentConfig()
        {
            bool downloaded = false;
            try
            {
                // The lock makes the freshness check, the download and the write one step, so
                // concurrent GetConsent calls do not fetch or write the file at the same time;
                // finally releases it on every path.
                System.Threading.Monitor.Enter(ConsentConfigLock);
                if (!CheckConsentConfigPresent)
                {
                    // The request path carries the MD5 hash of the serial, not the serial itself:
                    // endpoint, then API path, then hash, then "/config".
                    string serialHash = CryptoUtils.HashWithMD5(ConsentConfigurationFile.DeviceSerialNumber);
                    string endPoint = string.Format("{0}{1}{2}/config", ConsentConfigurationFile.EndPointUrl,
                        ConsentConfigurationFile.ConsentConfigApi,
                        serialHash);
                    try
                    {
                        string jsonData = HttpHandler.DownloadString(endPoint, TouchpointAnalyticsClientConstants.ConsentConfigurationMRUFile, 2, 60000, 60000);
                        if (!string.IsNullOrEmpty(jsonData))
                        {
                            // Parsing and re-serializing the response makes invalid JSON throw
                            // before anything is written, and stores the document indented before
                            // it is encrypted.
                            string encryptedData = CryptoUtils.EncryptString(JsonConvert
                                .SerializeObject(JsonConvert.DeserializeObject(jsonData), Formatting.Indented));
                            downloaded = FileSystemUtils.WriteLine(ConsentConfigFileInfo, encryptedData, false, false);
                            if (downloaded)
                            {
                                // These values are read only for the log line; a key missing from
                                // the download is reported with the matching cccConfigDefaults
                                // value instead.
                                string deviceHealth = HasValue(jsonData, DEVICEHEALTH);
                                string softwareInventory = HasValue(jsonData, SOFTWAREINVENTORY);
                                string info = string.Format("Using Downloaded CC-Config \"DeviceHealth : {0}, SoftwareInventory : {1}\"",
                                    string.IsNullOrEmpty(deviceHealth) ? TaConfigurationFile.Instance.ReadBool("cccConfigDefaults.deviceHealth") : Convert.ToBoolean(deviceHealth),
                                    string.IsNullOrEmpty(softwareInventory) ? TaConfigurationFile.Instance.ReadBool("cccConfigDefaults.swInventory") : Convert.ToBoolean(softwareInventory));
                                LOG.Info(info + ", validated and saved with success.");
                            }
                            else
                            {
                                throw new Exception("Error in downloading Consent configuration file.");
                            }
                        }
                        else
                        {
                            // keep using the existing file when nothing was downloaded
                            if (!ConsentConfigFileInfo.Exists)
                            {
                                // Reaches the outer catch and so leads to saving the defaults.
                                throw new Exception("Unable to download Consent-Config.");
                            }
                            else
                            {
                                // An empty response keeps the file from an earlier download in
                                // use.
                                downloaded = true;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                else
                {
                    downloaded = true;
                }
            }
            catch (Exception downloadEx)
            {
                LOG.Error("Unable to process the consent config file. Reason: ", downloadEx);
                // The defaults replace whatever file is on disk, and the method's result becomes
                // whether they were saved.
                downloaded = SaveDefaultConsent();
            }
            finally
            {
                System.Threading.Monitor.Exit(ConsentConfigLock);
            }
            return downloaded;
        }

        ///<summary>This function would store consent config file with default setting if failed to read from EndPoint.</summary>
        private static bool SaveDefaultConsent()
        {
            bool saved = false;
            try
            {
                // Takes the cccConfigDefaults object from the TA configuration, writes it
                // encrypted as the consent file and records a Windows event error naming the
                // default values. A missing or empty object, or a failed write, is logged and
                // returns false.
                object defaults = TaConfigurationFile.Instance.ReadObject("cccConfigDefaults");
                string defaultConsentConfigStr = Convert.ToString(defaults);
                if (!string.IsNullOrEmpty(defaultConsentConfigStr))
                {
                    //Load json on Token bases. Hence replaceing with constant Returned by token request code.
                    defaultConsentConfigStr = defaultConsentConfigStr.Replace("deviceHealth", DEVICEHEALTH).Replace("swInventory", SOFTWAREINVENTORY);
                    defaultConsentConfigStr = CryptoUtils.EncryptString(defaultConsentConfigStr);
                    saved = FileSystemUtils.WriteLine(ConsentConfigFileInfo, defaultConsentConfigStr, false, false);
                    if (saved)
                    {
                        string message = string.Format("Using Default CC-Config \"DeviceHealth : {0}, SoftwareInventory : {1}, BYOD : {2}\".",
                                    ((dynamic)defaults).deviceHealth, ((dynamic)defaults).swInventory, ((dynamic)defaults).byod);
                        _logManager.LogWindowsEventError(message, WindowsEventCodes.DefaultConsent);
                    }
                    else
                    {
                        throw new Exception("Failed to save Default CC-Config.");
                    }
                }
                else
                {
                    throw new Exception("No Default CC-Config found.");
                }
            }
            catch (Exception e)
            {
                LOG.Error(e);
            }
            return saved;
        }

        /// <summary>
        /// This function would check does paramter we are looking for exist or not in CC-Config file.
        /// </summary>
        private static string HasValue(string downloadData, string propertyName)
        {
            try
            {
                // Returns the token text, or an empty string when the property is missing or the
                // lookup throws; the caller treats empty as "use the configured default".
                JToken token = TouchpointAnalyticsClientJsonConverter.FindToken(downloadData, propertyName);

                if (token != null)
                {
                    return Convert.ToString(token);
                }
                else
                {
                    throw new Exception();
                }
            }
            catch
            {
                return string.Empty;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Download the value for given token if present.
        /// </summary>
        /// <param name="tokenpath"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static bool GetConsent(string tokenpath, bool defaultValue)
        {
            // Stays false, not defaultValue, when anything below throws, such as an unreadable
            // file or a token value that Convert.ToBoolean cannot turn into a bool.
            bool isEnabled = false;
            try
            {
                // Brings the file up to date first. defaultValue is used when neither a download
                // nor the defaults could be saved, or when the token path is absent from the
                // decrypted file.
                if(DownloadConsentConfig())
                {
                    // The file holds one encrypted line, which is decrypted and searched with the
                    // given token path.
                    var cccConfigValue = TouchpointAnalyticsClientJsonConverter.FindToken(CryptoUtils.DecryptString(FileSystemUtils.ReadLine(ConsentConfigFileInfo.FullName)), tokenpath);
                    if (cccConfigValue == null)
                    {
                        isEnabled = defaultValue;
                    }
                    else
                    {
                        isEnabled = Convert.ToBoolean(cccConfigValue);
                    }
                }
                else
                {
                    isEnabled = defaultValue;
                }

            }
            catch (Exception e)
            {
                LOG.Error(string.Format("Unable to get consent value Exception : {0}", e));
                // Ignore
            }
            return isEnabled;
        }

        /// <summary>
        /// Async method call as webWorker.
        /// </summary>
        public void WebWorker()
        {
            try
            {
                // Only reads the deployer consent state and logs it; no download happens here.
                OwnerShipUtils.ConsentEnum deployerConsent = TaInstallerUtils.HasDeployerConsent;
                LOG.Info("Print Whether Deployer has consent:" + deployerConsent);
            }
            catch (Exception ex)
            {
                // Wraps any failure, keeping only the original message, which is appended directly
                // after the prefix text.
                throw new Exception("ConsentConfig Download failure" + ex.Message);
            }
        }
        #endregion
    }
}
