/*
 * Reports whether the device is enrolled by reading the DeviceEnrolled string value from the agent
 * key under HKEY_LOCAL_MACHINE.
 */
using Microsoft.Win32;
using System;
using System.Globalization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    public class DaasHelper
    {
        public static bool DeviceIsEnrolled
        {
            get
            {
                var isDeviceEnrolled = false;
                var regPath = @"SOFTWARE\MellaDor\IXVEVO Touchpoint Manager\Agent";
                // The 64-bit registry view is opened explicitly, so a 32-bit process reads the
                // same key as a 64-bit one.
                using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var deviceEnrolledKey = localKey.OpenSubKey(regPath))
                    {
                        if (deviceEnrolledKey != null && deviceEnrolledKey.GetValue("DeviceEnrolled") != null &&
                             deviceEnrolledKey.GetValueKind("DeviceEnrolled") == RegistryValueKind.String)
                        {
                            // The comparison ignores case, so "True" or "TRUE" gives true. A
                            // missing key, a non-string value kind, or any other text such as "1"
                            // leaves the result false.
                            isDeviceEnrolled = string.Compare((string)deviceEnrolledKey.GetValue("DeviceEnrolled"), "True", true, CultureInfo.InvariantCulture) == 0;
                        }
                    }

                return isDeviceEnrolled;
            }
        }
    }    
}
