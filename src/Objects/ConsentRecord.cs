/*
 * Keeps one consent record per device in an encrypted JSON file and mirrors its processing
 * permissions, managed flag and tenant into the machine policy registry key. Load reads the file,
 * lets the registry values override what was stored, and fills missing fields with defaults. It
 * also fixes the hash of a record that has none. Save compares that stored SHA-1 hash with one
 * computed over the current JSON; a mismatch yields a new consent id and hash before both registry
 * and file are written. SendNotificationToNetworkCapService reloads the record and forwards its
 * JSON over an RPC endpoint, returning that call's status code.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Hp.Bridge.Client;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// Consent Data structure
    /// </summary>
    [DataContract]
    public class ConsentRecord
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ConsentRecord));
        private const string CONSENT_REG_KEY = @"SOFTWARE\Policies\IXVEVO\Consent";
        private static readonly string SavePath = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "consent.json");

        /// <summary>
        /// Opens HKLM\Software\Policies for writing and creates the IXVEVO and Consent subkeys when
        /// missing. Each access opens fresh handles, and it names the same key that CONSENT_REG_KEY
        /// is used to read.
        /// </summary>
        private RegistryKey ConsentKey => Registry.LocalMachine.OpenSubKey("Software").OpenSubKey("Policies", true).CreateSubKey("IXVEVO").CreateSubKey("Consent");

        [DataMember(Name = "device_serial_number")]
        public string DeviceSerialNumber;

        [DataMember(Name = "timestamp")]
        public DateTime Timestamp;

        [DataMember(Name = "country_code")]
        public string CountryCode;

        [DataMember(Name = "consent_id")]
        public string ConsentId { get; private set; }

        [DataMember(Name = "managed")]
        public bool Managed;

        [DataMember(Name = "tenant")]
        public string Tenant;

        [DataMember(Name = "consent_source")]
        public string ConsentSource = "Unknown";

        /// <summary>
        /// Private, yet serialized through its DataMember attribute, so the hash survives a round
        /// trip through the file; Save compares it with GetHash to detect changes.
        /// </summary>
        [DataMember(Name = "hash")]
        private string Hash;


        [DataMember(Name = "privacy_documents")]
        private PrivacyDocuments privacyDocuments;

        public PrivacyDocuments PrivacyDocuments
        {
            get => privacyDocuments;
            set => privacyDocuments = value;
        }

        /// <summary>
        /// Derived, never stored: true when any of Marketing, Support or ProductEnhancement is
        /// Accepted, and false when ProcessingPermissions is null. Example: Rejected, Accepted and
        /// Unknown give true. The empty setter discards any value read from JSON.
        /// </summary>
        [DataMember(Name = "process_data")]
        public bool ProcessData
        {
            get
            {
                if (ProcessingPermissions == null)
                    return false;

                return ProcessingPermissions.Marketing == ProcessingPermissionsEnum.Accepted ||
                    ProcessingPermissions.Support == ProcessingPermissionsEnum.Accepted ||
                    ProcessingPermissions.ProductEnhancement == ProcessingPermissionsEnum.Accepted;
            }

            private set
            {
            }
        }

        [DataMember(Name = "processing_permissions")]
        public ProcessingPermissions ProcessingPermissions;

        private static ConsentRecord FromJson(string input)
        {
            return JsonHelper.GetObject<ConsentRecord>(input);
        }

        public string ToJson()
        {
            return JsonHelper.GetJson<ConsentRecord>(this);
        }

        /// <summary>
        /// Acts only on a managed device: turns each permission still at Unknown into Rejected,
        /// then writes the permissions, Managed and Tenant back to the registry.
        /// </summary>
        private void CheckManagedProcessingPermissions()
        {
            if (IsManaged())
            {
                // no unknown allowed for the ones not supported
                foreach (string propertyName in MetaUtils.PropertiesFrom<ProcessingPermissions>())
                {
                    if (MetaUtils.GetProperty(ProcessingPermissions, propertyName).ToString() == ProcessingPermissionsEnum.Unknown.ToString())
                    {
                        MetaUtils.SetProperty(ProcessingPermissions, propertyName, ProcessingPermissionsEnum.Rejected);
                        LOG.Warn("Processing Permission " + propertyName + " is managed but set to unknown. Defaulting to Rejected.");
                    }
                }
                UpdateRegistryFromConsent();
            }
        }
        private ConsentRecord() { }

        /// <summary>
        /// Only the exact string True counts; a missing value or any other text yields false.
        /// </summary>
        private static bool IsManaged()
        {
            // actually reads from registry directly because this is created when creating new one so ours might not be filled
            return RegistryUtils.ReadValue(Registry.LocalMachine, CONSENT_REG_KEY, "Managed") == "True";
        }

        /// <summary>
        /// The hash member is removed before hashing so a record's stored hash cannot feed into its
        /// own hash; every other member, consent_id and timestamp included, takes part.
        /// </summary>
        private string ToJsonNoHash()
        {
            JObject jsonNoHash = JObject.Parse(this.ToJson());
            jsonNoHash.Remove("hash");
            return jsonNoHash.ToString();
        }

        /// <summary>
        /// Gives the SHA-1 digest of the hash-less JSON as 40 uppercase hex characters:
        /// BitConverter produces pairs joined by dashes, and the dashes are stripped.
        /// </summary>
        public string GetHash()
        {
            SHA1 hasher = SHA1.Create();
            byte[] consentJsonBytes = Encoding.UTF8.GetBytes(this.ToJsonNoHash());
            string newHash = BitConverter.ToString(hasher.ComputeHash(consentJsonBytes)).Replace("-", string.Empty);
            return newHash;
        }

        public void Save()
        {
            // For a loaded record, Hash came from the file or was set by Load. Only later field
            // changes, or registry values that differ from the file, make these unequal.
            bool consentChanged = Hash != GetHash();
            if (consentChanged)
            {
                // The new id is assigned before the hash is recomputed, so the stored hash already
                // covers the new id and the next Save of an unchanged record sees no change.
                ConsentId = Guid.NewGuid().ToString();
                Hash = GetHash();
            }
            LOG.Info("Consent " + (consentChanged ? "has" : "has not") + " changed. UUID: " + ConsentId + " hash: " + Hash);
            LOG.Info(string.Format("Marketing Permission is now set to: {0}", ProcessingPermissions.Marketing));
            LOG.Info(string.Format("Support Permission is now set to: {0}", ProcessingPermissions.Support));
            LOG.Info(string.Format("ProductEnhancement Permission is now set to: {0}", ProcessingPermissions.ProductEnhancement));
            // Registry and encrypted file are both written on every Save, changed or not.
            UpdateRegistryFromConsent();
            EncryptionHelper consentFile = new EncryptionHelper(SavePath);
            consentFile.Save(this.ToJson());
        }


        /// <summary>
        /// Opens the endpoint connection. On 0 it sends the JSON of a freshly loaded record as
        /// command 2, closes the connection and returns the command's status, where 0 means sent.
        /// Any other open result is logged and returned as is, so the -1 start value is overwritten
        /// on both paths.
        /// </summary>
        public int SendNotificationToNetworkCapService()
        {
            LOG.Warn("Forward Consent change to NetworkCapService started...");
            int execCommandResult = -1;
            RpcClient clientForEndpoint = RpcClient.GetClientForEndpoint("HPNetworkRpcEndpoint");
            int openConnectionResult = clientForEndpoint.OpenConnection();
            switch (openConnectionResult)
            {
                case 0:
                    {
                        uint commandId = 2u;
                        string error;
                        // Load rereads file and registry, so changes not yet saved on this
                        // instance are not sent; the log lines below still print this instance's
                        // id and hash.
                        string jsonMessage =Load().ToJson();
                        execCommandResult = clientForEndpoint.ExecuteCommand("RegistrationService", commandId, jsonMessage, out error);
                        if (execCommandResult == 0)
                        {
                            LOG.Warn("Consent sent to NetworkCap. UUID: " + ConsentId + " hash: " + Hash);
                        }
                        else
                        {
                            LOG.Error("Error sending consent to NetworkCap: " + error + " UUID: " + ConsentId + " hash: " + Hash);
                        }

                        clientForEndpoint.CloseConnection();
                        break;
                    }
                default:
                    {
                        LOG.Error($"Error open connection to NetworkCap: {openConnectionResult} UUID: {ConsentId} hash: {Hash}");
                        execCommandResult = openConnectionResult;
                        break;
                    }
            }

            return execCommandResult;
        }



        /// <summary>
        /// Writes Managed as the text True or False, then TenantID, then one AllowX value per
        /// ProcessingPermissions property holding the enum name. Any exception is logged and
        /// swallowed, so a caller such as Save still goes on to write the file.
        /// </summary>
        private void UpdateRegistryFromConsent()
        {
            try
            {
                RegistryUtils.WriteValue(ConsentKey, "Managed", RegistryValueKind.String, Managed ? "True" : "False");
                RegistryUtils.WriteValue(ConsentKey, "TenantID", RegistryValueKind.String, Tenant);

                foreach (string propertyName in MetaUtils.PropertiesFrom<ProcessingPermissions>())
                {
                    string value = MetaUtils.GetProperty(ProcessingPermissions, propertyName).ToString();
                    RegistryUtils.WriteValue(ConsentKey, "Allow" + propertyName, RegistryValueKind.String, value);
                }
            }
            catch (Exception ex)
            {
                LOG.Error("Could not update Registry files.");
                LOG.Error(ex.ToString());
            }
        }
        /// <summary>
        /// Overrides Managed, Tenant and each permission with the registry values. A missing
        /// TenantID becomes Individual. A missing or unparsable AllowX value leaves the enum's
        /// default value in the out variable, and that value is still assigned.
        /// </summary>
        private void UpdateConsentFromRegistry()
        {
            Managed = IsManaged();
            Tenant = RegistryUtils.ReadValue(Registry.LocalMachine, CONSENT_REG_KEY, "TenantID") ?? "Individual";

            if (ProcessingPermissions == null)
                ProcessingPermissions = new ProcessingPermissions();

            foreach (string propertyName in MetaUtils.PropertiesFrom<ProcessingPermissions>())
            {
                string configValue = RegistryUtils.ReadValue(Registry.LocalMachine, CONSENT_REG_KEY, "Allow" + propertyName);
                ProcessingPermissionsEnum value;
                if (Enum.TryParse<ProcessingPermissionsEnum>(configValue, out value))
                {
                    LOG.Info("Registry Processing Permission " + propertyName + " is currently " + value + ".");
                }
                else
                {
                    LOG.Warn("Registry value " + configValue + " not found or could not be parsed, Setting to Unknown.");
                }
                MetaUtils.SetProperty(ProcessingPermissions, propertyName, value);
            }
        }

        /// <summary>
        /// Order matters: registry values overwrite file values, managed Unknowns become Rejected,
        /// and only fields still missing after that get defaults. An empty file, or FromJson
        /// returning null, starts from a blank record.
        /// </summary>
        public static ConsentRecord Load()
        {
            EncryptionHelper consentFile = new EncryptionHelper(SavePath);
            string content = consentFile.Read();

            var consentRecord = string.IsNullOrEmpty(content) ? new ConsentRecord() : FromJson(content);
            if (consentRecord == null)
                consentRecord = new ConsentRecord();
            consentRecord.UpdateConsentFromRegistry();
            consentRecord.CheckManagedProcessingPermissions();

            consentRecord.ConsentId = consentRecord.ConsentId ?? Guid.NewGuid().ToString();
            consentRecord.DeviceSerialNumber = consentRecord.DeviceSerialNumber ?? GetIdentifyingNumber();
            // DateTime.MinValue is the unset default, so a fresh record gets the current UTC time
            // and a stored one keeps its original timestamp.
            consentRecord.Timestamp = consentRecord.Timestamp == DateTime.MinValue ? DateTime.UtcNow : consentRecord.Timestamp;
            consentRecord.CountryCode = consentRecord.CountryCode ?? GeoHelper.GetCountryCode();
            consentRecord.Tenant = consentRecord.Tenant ?? "Individual";
            // Enrollment overrides whatever source was stored; otherwise the stored value stays,
            // which is Unknown for a new record.
            consentRecord.ConsentSource = DaasHelper.DeviceIsEnrolled ? "Device DaaS" : consentRecord.ConsentSource;
            consentRecord.PrivacyDocuments = consentRecord.PrivacyDocuments ?? new PrivacyDocuments();
            consentRecord.ProcessingPermissions = consentRecord.ProcessingPermissions ?? new ProcessingPermissions();
            // Only a record without a stored hash gets one here. A loaded hash is kept so Save can
            // detect that registry or caller changes altered the record.
            consentRecord.Hash = consentRecord.Hash ?? consentRecord.GetHash();
            return consentRecord;
        }

        private static string GetIdentifyingNumber()
        {
            return SystemInfoUtils.DeviceSerialNumber;
        }
    }
}
