/*
 * Turns comma-separated external app entries into AppConfig objects, one per input string, keeping
 * input order.
 */
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class ConfigurationUtils
    {
        public static List<AppConfig> ParseExternalAppConfigs(List<string> configStrings)
        {
            List<AppConfig> returnValue = new List<AppConfig>();
            foreach (string currentString in configStrings)
            {
                // Example: "Viewer,DC01,500" gives Name "Viewer", DataClassID "DC01" and
                // MaxCollectionSize 500. Fields after the third are ignored. Fewer than three
                // fields throw IndexOutOfRangeException and a non-numeric size throws
                // FormatException, which ends the whole parse.
                string[] splittedCurrentString = currentString.Split(',');
                returnValue.Add(new AppConfig() { Name = splittedCurrentString[0], DataClassID = splittedCurrentString[1], MaxCollectionSize = int.Parse(splittedCurrentString[2]) });
            }
            return returnValue;
        }
        public class AppConfig
        {
            public string Name { get; set; }
            public string DataClassID { get; set; }
            public int MaxCollectionSize { get; set; }
        }
    }
}
