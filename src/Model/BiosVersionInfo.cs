/*
 * Keeps the last known BIOS version and a running count of WMI failures, and stores them as one
 * encrypted JSON line in a fixed file under the common data folder. GetBiosVersionData reads that
 * line, decrypts it and deserializes it. If the file is missing or any step throws, it returns a
 * fresh instance with an empty version and a count of 0. A caller changes the loaded instance
 * through the setter and counter methods, then calls SaveBiosVersionData, which serializes,
 * encrypts and writes it back to the same path.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using Newtonsoft.Json;
using System;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    public class BiosVersionInfo
    {
        /// <summary>
        /// The short keys "currVer" and "failCount" are the names stored in the file, so renaming
        /// them makes earlier saved files load as defaults.
        /// </summary>
        [JsonProperty("currVer")]
        public string BiosCurrentVer { get; private set; }

        [JsonProperty("failCount")]
        public int WMIFailCount { get; private set; }

        public void SetBiosCurVer(string biosVer)
        {
            BiosCurrentVer = biosVer;
        }

        public void UpdateWMIFailCount()
        {
            WMIFailCount += 1;
        }

        public void ResetWMIFailCount()
        {
            WMIFailCount = 0;
        }

        /// <summary>
        /// These defaults are what callers get whenever loading fails or no file exists yet.
        /// </summary>
        public BiosVersionInfo()
        {
            BiosCurrentVer = string.Empty;
            WMIFailCount = 0;
        }
        #region Static Methods
        static readonly ILog LOG = LogManager.GetLogger(typeof(BiosVersionInfo));
        public static BiosVersionInfo GetBiosVersionData()
        {
            BiosVersionInfo biosVersionInfo = new BiosVersionInfo();
            try
            {
                // The file is only read when it exists; otherwise the empty instance built above
                // is returned unchanged.
                FileInfo fileInfo = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "Provider Data", "HPBiosSensors", "HpBiosSensor.json"));
                if (fileInfo.Exists)
                {
                    string data = FileSystemUtils.ReadLine(fileInfo.FullName);
                    string jsonData = CryptoUtils.DecryptString(data);
                    // The private setters are filled here because each property carries a
                    // JsonProperty attribute.
                    biosVersionInfo = JsonConvert.DeserializeObject<BiosVersionInfo>(jsonData);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the caller still gets the default
                // instance.
                LOG.Error("GetBiosVersionData failed: " + ex.Message);
            }
            return biosVersionInfo;
        }

        public bool SaveBiosVersionData()
        {
            try
            {
                string jsonData = JsonConvert.SerializeObject(this);

                if (!string.IsNullOrEmpty(jsonData))
                {
                    string encryptedJsonData = CryptoUtils.EncryptString(jsonData);
                    // The result is whatever WriteLine reports for the encrypted text.
                    return FileSystemUtils.WriteLine(new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "Provider Data", "HPBiosSensors", "HpBiosSensor.json")), encryptedJsonData);
                }
                return false;
            }
            catch (Exception ex)
            {
                LOG.Error("SetBiosVersionData failed: " + ex.Message);
                return false;
            }
        }
        #endregion
    }
}
