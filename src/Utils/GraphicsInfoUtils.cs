/*
 * Gathers the vendor IDs of the machine's display adapters once, when the class is first used. It
 * does this by querying WMI for signed display drivers and pulling the VEN_ part out of each PCI
 * device ID. It also builds command-line strings of -m, -a and -c options with quoted, escaped
 * values. The vendor set is filled in the static constructor, so an exception there makes the type
 * unusable for the rest of the process.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class GraphicsInfoUtils
    {
        private static HashSet<string> _manufacturersList;

        static GraphicsInfoUtils()
        {
            _manufacturersList = new HashSet<string>();
            try
            {
                SetManufacturerList();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            
        }

        private static ProviderDataQuery GetWmiQueryResult()
        {
            ProviderDataQuery query = null;
            try
            {
                query = new ProviderDataQuery("SELECT DeviceID FROM Win32_PnPSignedDriver WHERE DeviceClass = 'DISPLAY'");
                
            }
            catch (Exception ex)
            {
                // The failure is written to the Windows event log under the graphics-card code
                // before it is passed up.
                EventLogUtils.WriteEntryInEvents("Error while fetching values from WMI: " + ex.Message, EventLogEntryType.Warning, WindowsEventCodes.GraphicsCard);
                throw ex;
            }
            return query;
        }

        private static string ParseDeviceId(string deviceId, int stringIndex = 0)
        {
            string result = string.Empty;
            try
            {
                if (deviceId.StartsWith("PCI") && deviceId.Contains("VEN_") && deviceId.Contains("DEV_"))
                {
                    // Example: "PCI\VEN_abcd&DEV_efgh&..." splits on '&' into "PCI\VEN_abcd", then
                    // on '_' into "abcd". IDs that do not start with PCI or that lack either
                    // marker give an empty string.
                    result = deviceId.Split('&')[stringIndex].Split('_')[1];
                }
                    
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

        private static void SetManufacturerList()
        {
            ProviderDataQuery queryResult = GetWmiQueryResult();
            if (queryResult != null)
            {
                while (queryResult.MoveNext())
                {
                    string manufacturerId = ParseDeviceId(queryResult.ReadString("DeviceID"));
                    // Non-PCI devices, which give empty results, are skipped, and the set
                    // collapses duplicates, so two adapters from one vendor count once.
                    if (!manufacturerId.Equals(string.Empty))
                    {
                        _manufacturersList.Add(manufacturerId);
                    }
                }
            }
        }

        private static string EscapeArgument(string value)
        {
            // Backslashes in front of a quote are doubled and the quote is escaped, so a"b becomes
            // a\"b.
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they cannot escape the closing quote the caller
            // adds; for example, c:\dir\ becomes c:\dir\\.
            return Regex.Replace(escaped, @"(\\+)$", @"$1$1");
        }

        public static string SetArgument(string methodName, params string[] arguments)
        {
            StringBuilder commandLine = new StringBuilder();
            string argument = string.Empty;
            // With any arguments, the method name is quoted and escaped; with a null or empty
            // array, it is appended raw without quotes.
            if (arguments != null && arguments.Length > 0)
            {
                commandLine.Append("-m" + " \"" + EscapeArgument(methodName ?? string.Empty) + "\"");
                // ElementAtOrDefault gives null past the end, and null or empty entries are
                // skipped. So SetArgument("Run", "x", "y") gives -m "Run" -a "x" -c "y", a single
                // argument gives only -a, and arguments after the second are ignored.
                argument = arguments?.ElementAtOrDefault(0);
                if (!String.IsNullOrEmpty(argument))
                {
                    commandLine.Append(" -a" + " \"" + EscapeArgument(argument) + "\"");
                }
                argument = arguments?.ElementAtOrDefault(1);
                if (!String.IsNullOrEmpty(argument))
                {
                    commandLine.Append(" -c" + " \"" + EscapeArgument(argument) + "\"");
                }
            }
            else
                commandLine.Append("-m" + " " + methodName);
            return commandLine.ToString();
        }

        public static HashSet<string> GetManufacturerList()
        {
            if (_manufacturersList == null)
            {
                throw new Exception("Failed to get manufacturer list");
            }
            return _manufacturersList;
        }
    }
}
