/*
 * Reports the newest .NET Framework it finds in the local machine registry as a short version
 * string.
 */
using Microsoft.Win32;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class DotNetUtils
    {
        public enum DotNetVersions
        {
            DOTNET35,
            DOTNET40,
            DOTNET45
        }

        public static string LatestVersion
        {
            get
            {
                try
                {
                    // The v4 Client key is checked first and v3.5 only when v4 is not marked
                    // installed. The mere presence of a Release value chooses "4.5" over "4.0".
                    // Any registry error is swallowed and gives "Unknown/Other".
                    RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Client");

                    // GetValue's default of 0 and the "as int?" cast make a missing or non-integer
                    // Install value compare unequal to 1.
                    if (registryKey != null && (registryKey.GetValue("Install", 0) as int?) == 1)
                    {
                        return registryKey.GetValue("Release") == null ? "4.0" : "4.5";
                    }

                    registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5");
                    if (registryKey != null && (registryKey.GetValue("Install", 0) as int?) == 1)
                    {
                        return "3.5";
                    }
                }
                catch (Exception) { }

                return "Unknown/Other";
            }
        }
    }
}
