/*
 * Holds the identity of the machine and the client installation, serialized under short JSON
 * names, and builds a filled-in default instance. CreateDefault gathers the parts: the product ID
 * from the SystemSKU WMI value, split on '#' into prefix and suffix; the account name through
 * IAccountNameProvider; and the client ID from settings, created and stored when absent. It also
 * reads the serial, UUID, model, manufacturer and baseboard product, creates a fresh collection
 * GUID and copies the consent fields. The WMI UUID is kept only when IsValidUuid accepts it;
 * otherwise a registry value or the client ID is used. Equality and hashing cover twelve identity
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// ClassVersion is excluded from JSON and returns UnitClassVersion, which is serialized under
    /// "V"; the other properties carry numeric JSON names.
    /// </summary>
    [DataClassKey("1.10")]
    public class Unit : DataClass
    {
        /// <summary>
        /// Prefixes and the default that FindAccountName uses to build AccountName.
        /// </summary>
        protected const string LIGHTHOUSE_ACCOUNT_PREFIX = "TM";
        protected const string HPSA_ACCOUNT_PREFIX = "HPSA";
        protected const string ACCOUNT_DEFAULT = "IXVEVO BETA";

        [JsonIgnore]
        public override string ClassVersion
        {
            get { return UnitClassVersion; }
        }

        [JsonProperty("V")]
        internal string UnitClassVersion { get; set; }

        public override DateTime DateTime { get; set; }

        [JsonProperty("3")]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Prefix of the product id: a product id on the SID can be "PROD#XYZ" where PROD# is the actual product ID, and XYZ is a suffix, usually bearing the region
        /// Now we only need the prefix of the product ID (PROD#)
        /// </summary>
        [JsonProperty("4")]
        public string ProductID { get; set; }

        [JsonProperty("5")]
        public string Uuid { get; set; }

        [JsonProperty("6")]
        public string EventCountryCode { get; set; }

        [JsonProperty("7")]
        public string DataProviderName { get; set; }

        [JsonProperty("8")]
        public string DataProviderVersion { get; set; }

        [JsonProperty("9")]
        public string AccountName { get; set; }

        [JsonProperty("10")]
        public string TouchpointAnalyticsClientID { get; set; }

        [JsonProperty("11")]
        public string Model { get; set; }

        [JsonProperty("12")]
        public string Manufacturer { get; set; }

        [JsonProperty("13")]
        public string PlatformID { get; set; }

        [JsonProperty("14")]
        public string CollectionID { get; set; }
        [JsonProperty("15")]
        public string ConsentId { get; set; }
        [JsonProperty("16")]
        public string ConsentDataSource { get; set; }
        [JsonProperty("17")]
        public string TenantID { get; set; }
        [JsonProperty("18")]
        public uint PrivacyUsage { get; set; }
        /// <summary>
        /// Holds the part of the product ID from '#' onward, e.g. "#ABA", while ProductID keeps
        /// only the part before it.
        /// </summary>
        [JsonProperty("19")]
        public string ProductIDSuffix { get; set; }

        /// <summary>
        /// Compares the twelve identity fields with null-safe ordinal string comparison. DateTime,
        /// CollectionID, ConsentId, ConsentDataSource, TenantID, PrivacyUsage and ProductIDSuffix
        /// are not compared, so units that differ only in those fields are equal.
        /// </summary>
        protected bool Equals(Unit other)
        {
            return string.Equals(UnitClassVersion, other.UnitClassVersion) && string.Equals(SerialNumber, other.SerialNumber) && string.Equals(ProductID, other.ProductID) && string.Equals(Uuid, other.Uuid) && string.Equals(EventCountryCode, other.EventCountryCode) && string.Equals(DataProviderName, other.DataProviderName) && string.Equals(DataProviderVersion, other.DataProviderVersion) && string.Equals(AccountName, other.AccountName) && string.Equals(TouchpointAnalyticsClientID, other.TouchpointAnalyticsClientID) && string.Equals(Model, other.Model) && string.Equals(Manufacturer, other.Manufacturer) && string.Equals(PlatformID, other.PlatformID);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact runtime type, so a Unit never equals an instance of a subclass,
            // even when the field values are the same.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((Unit)obj);
        }

        /// <summary>
        /// Combines the same twelve fields that Equals compares, in order, as hash = hash * 397 ^
        /// fieldHash, using 0 for null. Unchecked lets the multiplication wrap instead of throwing.
        /// E.g. if only UnitClassVersion were non-null, with hash 1, the result would be 397^11
        /// wrapped to 32 bits.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (UnitClassVersion != null ? UnitClassVersion.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (SerialNumber != null ? SerialNumber.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ProductID != null ? ProductID.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Uuid != null ? Uuid.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (EventCountryCode != null ? EventCountryCode.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (DataProviderName != null ? DataProviderName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (DataProviderVersion != null ? DataProviderVersion.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (AccountName != null ? AccountName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (TouchpointAnalyticsClientID != null ? TouchpointAnalyticsClientID.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Model != null ? Model.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Manufacturer != null ? Manufacturer.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (PlatformID != null ? PlatformID.GetHashCode() : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// Chooses the account name in this order. When Lighthouse is installed: "TM" followed by "
        /// - " and the Lighthouse name, or else the client account name, or nothing. When HPSA is
        /// present: "HPSA" followed by " - " and the client name, if there is one. Otherwise: the
        /// raw client account name, or "IXVEVO BETA". E.g. Lighthouse installed, with an empty
        /// Lighthouse name and client name "Sales", gives "TM - Sales".
        /// </summary>
        protected static string FindAccountName(IAccountNameProvider nameProvider)
        {
            string productName = null;
            if (!string.IsNullOrEmpty(nameProvider.TouchpointAnalyticsClientAccountName))
            {
                productName = " - " + nameProvider.TouchpointAnalyticsClientAccountName;
            }

            if (nameProvider.LightouseInstalled)
            {
                string lhBuName = null;
                if (!string.IsNullOrEmpty(nameProvider.LighthouseAccountName))
                {
                    lhBuName = " - " + nameProvider.LighthouseAccountName;
                }

                return LIGHTHOUSE_ACCOUNT_PREFIX + ( lhBuName ?? productName ?? "");
            }

            // Concatenating a null productName leaves just "HPSA".
            if (nameProvider.Hpsa)
            {
                return HPSA_ACCOUNT_PREFIX + productName;
            }

            // Only null is replaced by the default; an empty client account name is returned as an
            // empty string.
            return nameProvider.TouchpointAnalyticsClientAccountName ?? ACCOUNT_DEFAULT;
        }

        /// <summary>
        /// Returns the WMI UUID only if it parses as a Guid and IsValidUuid accepts it. Otherwise,
        /// when HPSA is installed, it returns the UUID value from a 32-bit view of a local-machine
        /// registry key. In every other case, including any exception from the registry read or
        /// cast, it returns activeHealthId.
        /// </summary>
        private static string FindUuid(string wmiUuid, string activeHealthId)
        {
            Guid result;
            if (Guid.TryParse(wmiUuid, out result) && IsValidUuid(wmiUuid))
            {
                return wmiUuid;
            }

            if (HpsaUtils.HpsaInstalled)
            {
                try
                {
                    // CreateSubKey opens the key, or creates it if absent; a missing value falls
                    // through to activeHealthId.
                    return (string)(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                        .CreateSubKey(@"Software\MellaDor\System Properties")).GetValue(@"UUID") ?? activeHealthId;
                }
                catch
                {
                    // ignored
                }
            }

            return activeHealthId;
        }

        /// <summary>
        /// Validates whether or not a particular UUID is malformed or not
        /// </summary>
        /// <param name="uuid"></param>
        /// <returns></returns>
        protected internal static bool IsValidUuid(string uuid)
        {
            // 03000200-0400-0500-0006-000700080009 is just invalid
            if (uuid == "03000200-0400-0500-0006-000700080009")
            {
                return false;
            }

            // Just to parametrize this
            const string targetDigits = "1234567890ABCDEF";
            // Used by Ref #1, which searches only these upper-case hex digits; this is why the
            // UUID is upper-cased before the checks run.
            var digits = new List<char>(targetDigits.ToCharArray());

            // An empty UUID is not valid
            if (string.IsNullOrEmpty(uuid))
            {
                // Null is rejected here, before the Replace call below, which would throw on null.
                return false;
            }

            // Remove all the hyphens and turn it uppercase
            uuid = uuid.Replace(@"-", "").ToUpper();

            // Ref #1: If every character is the same as the first one, it is not a valid UUID
            if (uuid.IndexOfAny(digits.Where(c => c != uuid[0]).ToArray()) < 0)
            {
                // IndexOfAny finds no hex digit other than uuid[0], e.g. thirty-two zeros, so
                // every character repeats the first one.
                return false;
            }

            // Ref #2: If the UUID has only a very few number of different digits, it is not valid
            const int minDigits = 3;
            // E.g. a UUID built only from 0, 1 and A has 3 distinct characters and is rejected; at
            // least 4 distinct characters are required.
            if (new HashSet<char>(uuid.ToCharArray()).Count <= minDigits)
            {
                return false;
            }

            // Ref #3: Check for sequences of consecutive digits, ascending or descending
            int repeatLength;
            {
                const int sequence = 10;
                // The bound is Length - sequence = 16 - 10 = 6, so start offsets 0 to 6 are
                // checked, e.g. "1234567890" and "7890ABCDEF".
                for (int i = 0; i <= targetDigits.Length - sequence; i++)
                {
                    if (uuid.Contains(targetDigits.Substring(i, sequence)))
                    {
                        return false;
                    }
                    // The reversed digits are "FEDCBA0987654321", so descending runs from
                    // "FEDCBA0987" through "0987654321" are rejected too.
                    if (uuid.Contains(new string(targetDigits.Reverse().ToArray()).Substring(i, sequence)))
                    {
                        return false;
                    }
                }
            }

            // Ref #4: Check for repeating digits
            repeatLength = 12;

            // Builds a run of 12 copies of each hex digit, e.g. "AAAAAAAAAAAA", and rejects the
            // UUID if it contains any such run.
            for (int i = 0; i < targetDigits.Length; i++)
            {
                string snippet = "";
                for (int j = 0; j < repeatLength; j++)
                {
                    snippet += targetDigits[i];
                }

                if (uuid.Contains(snippet))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// This method returns the Full product ID from SID, for example: HSE228BUS#ABA
        /// </summary>
        /// <returns></returns>
        public static string GetFullProductID()
        {
            string productID = null;
            try
            {
                // A WMI failure is ignored and treated like an empty value. That falls back to
                // "VIRTUAL#MCN" on a virtual machine and to "Unknown" otherwise, so the result is
                // never null or empty.
                productID = WmiUtils.GetSingleWmiValue<string>(@"root\wmi:MS_SystemInformation", @"SystemSKU");
            }
            catch
            {
                // ignored
            }

            if (string.IsNullOrEmpty(productID ))
            {
                if (ElevatedProcessVerifier.IsVirtualMachine())
                {
                    productID = @"VIRTUAL#MCN";
                }
                else
                {
                    productID = @"Unknown";
                }
            }

            return productID;
        }

        /// <summary>
        /// Get the product ID from FullProductID removing the suffix if exist
        /// </summary>
        /// <returns></returns>
        private static string GetProductIDPrefix()
        {
            // E.g. "ABC123#XYZ" gives "ABC123"; an ID without '#', such as "Unknown", is returned
            // whole.
            string productID = GetFullProductID();
            if (productID.IndexOf('#') >= 0)
            {
                productID = productID.Substring(0, productID.IndexOf('#'));
            }

            return productID;
        }

        /// <summary>
        /// Get the product ID suffix from FullProductID, for example: #ABA
        /// </summary>
        /// <returns></returns>
        private static string GetProductIDSuffix()
        {
            string productIDSuffix = GetFullProductID();
            // The suffix keeps the '#', e.g. "ABC123#XYZ" gives "#XYZ". Without a '#' the whole ID
            // is returned, so "Unknown" stays "Unknown".
            productIDSuffix = productIDSuffix.IndexOf('#') < 0 ? productIDSuffix  : productIDSuffix.Substring(productIDSuffix.IndexOf('#'));
            if (productIDSuffix == string.Empty)
            {
                productIDSuffix = @"Unknown";
            }

            return productIDSuffix;
        }

        /// <summary>
        /// Each call does fresh WMI, settings, registry and consent reads. GetFullProductID runs
        /// twice, once for ProductID and once for ProductIDSuffix.
        /// </summary>
        public static Unit CreateDefault()
        {
            var result = new Unit {UnitClassVersion = @"4.0", Instance = 1, DateTime = DateTime.Now};

            result.DataProviderName = TouchpointAnalyticsClientConstants.ApplicationName;
            result.DataProviderVersion =
                FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            result.ProductID = GetProductIDPrefix();
            result.EventCountryCode = GeoHelper.GetCountryCode();
            result.AccountName = FindAccountName(new DefaultAccountNameProvider());
            // The client ID has to be settled before the UUID lookup below, because FindUuid falls
            // back to it. A missing ID is generated as an upper-case Guid and written through
            // BaseTouchpointAnalyticsClientPropertiesIni.
            string tpacID = BaseTouchpointAnalyticsClientProperties.TouchpointAnalyticsClientID;
            if (string.IsNullOrEmpty(tpacID))
            {
                tpacID = Guid.NewGuid().ToString().ToUpper();
                BaseTouchpointAnalyticsClientPropertiesIni.TouchpointAnalyticsClientID = tpacID;
            }

            result.TouchpointAnalyticsClientID = tpacID;

            var wmiUnitDataQuery = new ProviderDataQuery(@"SELECT * FROM Win32_ComputerSystemProduct");
            // SerialNumber and Uuid are set only when this query yields a row; otherwise they stay
            // null. The serial itself comes from SystemInfoUtils, not from the row.
            if (wmiUnitDataQuery.MoveNext() )
            {
                result.SerialNumber = SystemInfoUtils.DeviceSerialNumber;
                string wmiUuid = wmiUnitDataQuery.ReadString(@"UUID");
                result.Uuid = FindUuid(wmiUuid, tpacID);
            }

            wmiUnitDataQuery = new ProviderDataQuery(@"SELECT * FROM Win32_ComputerSystem");
            // Likewise, Model and Manufacturer stay null when Win32_ComputerSystem yields no row.
            if (wmiUnitDataQuery.MoveNext())
            {
                result.Model = wmiUnitDataQuery.ReadString(@"Model");
                result.Manufacturer = wmiUnitDataQuery.ReadString(@"Manufacturer");
            }

            // Unlike the product ID, this value has no fallback; it is whatever GetSingleWmiValue
            // returns.
            result.PlatformID = WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_BaseBoard", @"Product");
            // A new collection GUID is made on each call. Two defaults therefore differ here, yet
            // they can still compare equal, because CollectionID is outside Equals.
            result.CollectionID = Guid.NewGuid().ToString().ToUpper();

            // The consent record is saved right after loading and before its fields are copied.
            // PrivacyUsage stores the processing permissions as the uint returned by GetBits.
            var consent = ConsentRecord.Load();
            consent.Save();

            result.ConsentId = consent.ConsentId;
            result.ConsentDataSource = consent.ConsentSource;
            result.TenantID = consent.Tenant;
            result.PrivacyUsage = consent.ProcessingPermissions.GetBits();
            result.ProductIDSuffix = GetProductIDSuffix();
            return result;
        }

        /// <summary>
        /// Reads each value live from the static settings and from the Lighthouse and HPSA helpers
        /// on every property access.
        /// </summary>
        protected class DefaultAccountNameProvider : IAccountNameProvider
        {
            public string TouchpointAnalyticsClientAccountName
            {
                get { return BaseTouchpointAnalyticsClientProperties.AccountName; }
            }

            public string LighthouseAccountName
            {
                get { return LighthouseInformation.AccountName; }
            }

            public bool Hpsa
            {
                get { return HpsaUtils.HpsaInstalled; }
            }

            public bool LightouseInstalled
            {
                get { return LighthouseInformation.Installed; }
            }
        }

        /// <summary>
        /// FindAccountName reads its four inputs only through this interface, so any implementation
        /// can supply them.
        /// </summary>
        protected interface IAccountNameProvider
        {
            string TouchpointAnalyticsClientAccountName { get; }
            string LighthouseAccountName { get; }
            bool Hpsa { get; }
            bool LightouseInstalled { get; }
        }
    }
}
