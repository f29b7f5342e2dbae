/*
 * Finds a device serial number once and caches it. A registry Identity value is used as it is when
 * present. Otherwise BIOS, system enclosure, the SMBIOS system table and the product UUID are
 * tried in turn, each only while the current candidate is judged bad. Bad means blank, or matching
 * the contains or starts-with lists read from configuration at the start of each lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class SystemInfoUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SystemInfoUtils));
        private static string deviceSerialNumber = null;
        
        private static List<string> badSerialList = null;
        private static List<string> badSerialStartWithList = null;

        /// <summary>
        /// A null or blank cached value triggers a new lookup on every read, so a failed lookup is
        /// retried later.
        /// </summary>
        public static string DeviceSerialNumber
        {
            get
            {
                if ((string.IsNullOrWhiteSpace(deviceSerialNumber)) == true)
                {
                    deviceSerialNumber = GetDeviceSerialNumber();
                }
                return deviceSerialNumber;
            }           
        }

        private static string GetDeviceSerialNumber()
        {
            String serialValue = "";

            try
            {
                // These lists must be loaded before any IsBadSerialNumber call; if reading them
                // throws, the catch returns the empty string and no source is tried.
                badSerialList = TaConfigurationFile.Instance.ReadList<string>("badSerialInfo.badSerials");
                badSerialStartWithList = TaConfigurationFile.Instance.ReadList<string>("badSerialInfo.badSerialsStartWith");
                var identity =RegistryUtils.ReadValue(Registry.LocalMachine, TouchpointAnalyticsClientConstants.VelvitoCalmelixPolicyRegPath64 + "\\IXVEVO Touchpoint Manager", "Identity");
                // The registry identity skips the bad-serial checks entirely.
                if (!string.IsNullOrEmpty(identity))
                {
                    serialValue = identity;
                }
                else
                {
                    serialValue = WmiUtils.GetSingleWmiValue<string>("root\\cimv2:Win32_BIOS", "SerialNumber");
                    if (IsBadSerialNumber(serialValue))
                    {
                        serialValue = WmiUtils.GetSingleWmiValue<string>("root\\cimv2:Win32_SystemEnclosure", "SerialNumber");
                    }
                    if (IsBadSerialNumber(serialValue))
                    {
                        var smBiosData = new SMBIOSdata();
                        serialValue = smBiosData.GetSMBIOSPropertyInfo((int)SMBIOSRawTable.SystemInformation, (int)SystemInformation.SerialNumber);
                    }
                    if (IsBadSerialNumber(serialValue))
                    {
                        Guid uuid;
                        var rawUuidValue = WmiUtils.GetSingleWmiValue<string>("root\\cimv2:Win32_ComputerSystemProduct", "UUID");
                        // If the UUID fails either check, serialValue keeps the last rejected
                        // candidate, and that value is returned.
                        if (Guid.TryParse(rawUuidValue, out uuid) && Unit.IsValidUuid(rawUuidValue))
                        {
                            serialValue = rawUuidValue;
                        }
                    }
                }                
            }
            catch (Exception ex)
            {           
                // After an exception, whatever candidate was already assigned is returned, bad or
                // not.
                LOG.Warn("Found exception in GetDeviceSerialNumber function:" + ex.Message);
            }
            return serialValue;
        }



        /// <summary>
        /// Matching ignores case and skips empty list entries, and a null list counts as empty. For
        /// example, a contains entry "0000" rejects "SN00001", and a starts-with entry "ab" rejects
        /// "AB123".
        /// </summary>
        private static Boolean IsBadSerialNumber(string serialNumber)
        {            
            try
            {
                if (string.IsNullOrEmpty(serialNumber) || string.IsNullOrWhiteSpace(serialNumber))
                {
                    return true;
                }
                
                foreach (string value in badSerialList ?? Enumerable.Empty<string>())
                {
                    if (!String.IsNullOrEmpty(value) && serialNumber.ToLower().Contains(value.ToLower()))
                    {
                        return true;
                    }
                }
               
                foreach (string value in badSerialStartWithList ?? Enumerable.Empty<string>())
                {
                    if (!String.IsNullOrEmpty(value) && serialNumber.ToLower().StartsWith(value.ToLower()))
                    {
                        return true;
                    }
                }                
            }
            catch (Exception ex)
            {
               
                // An exception here yields false, so the candidate is accepted.
                LOG.Warn("Found exception in IsBadSerialNumber function:" + ex.Message);
            }
            return false;
        }
    }
}
