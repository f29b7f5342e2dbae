/*
 * Builds a Windows version string in the form Major.Minor.Build.UBR from the registry's
 * CurrentVersion key, read in the view that matches the OS bitness. It stores the four parts in
 * static properties and joins them, and returns an empty string when the key or a part is missing
 * or when reading fails.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using log4net;
using Microsoft.Win32;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class OSHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OSHelper));

        private static readonly Wrapper.IEventLog _logManager = Wrapper.EventLogManager.GetEventLogWrapper(typeof(OSHelper));
        
        private static string CurrentVersionKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        public static int MajorVersion { get; private set; }
        public static int MinorVersion { get; private set; }
        public static string CurrentBuild { get; private set; }
        public static int UbrVersion { get; private set; }

        public static string GetOSVersion()
        {
            try
            {
                RegistryKey key;
                // The view is chosen by OS bitness rather than left to the registry's default for
                // the running process.
                if (Environment.Is64BitOperatingSystem)
                {
                    key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(CurrentVersionKeyPath, false);
                }
                else
                {
                    key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(CurrentVersionKeyPath, false);
                }

                // A missing key returns empty and leaves the properties from any earlier call as
                // they were.
                if (key == null)
                {
                    return string.Empty;
                }

                // The properties are set before the check below, so they keep whatever was read
                // even when the method returns empty.
                MajorVersion = RegistryUtils.ReadValue<int>(key, "CurrentMajorVersionNumber");
                MinorVersion = RegistryUtils.ReadValue<int>(key, "CurrentMinorVersionNumber");
                CurrentBuild = RegistryUtils.ReadValue<string>(key, "CurrentBuild");
                UbrVersion = RegistryUtils.ReadValue<int>(key, "UBR");

                // Example: major 10, minor 0, build "19045" and UBR 1234 give "10.0.19045.1234". A
                // zero UBR, a zero major or a blank build gives empty, while a zero minor is
                // accepted.
                if (!String.IsNullOrWhiteSpace(CurrentBuild) && UbrVersion > 0 && MajorVersion > 0)
                {
                    return String.Format("{0}.{1}.{2}.{3}", MajorVersion, MinorVersion, CurrentBuild, UbrVersion);
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                string message = "Error reading CurrentBuild and UBRInfo from registry";
                LOG.Warn(message, ex);
                // The failure goes to both log4net and the Windows event log, and the caller gets
                // an empty string instead of an exception.
                _logManager.LogWindowsEventWarning(message, WindowsEventCodes.OSHelper_ReadingCurrentBuildAndUBRInfoError);
                return string.Empty;
            }
        }
    }
}
