using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Test
{
    /// <summary>
    /// Process-wide switchboard for test mode, overrides and the NTP server, read once from the
    /// [Debug] section of the properties INI. Without that section every value is the production
    /// one: test mode off, no overrides, empty lists and the default NTP server.
    /// </summary>
    public class TestingProperties : BaseTouchpointAnalyticsClientPropertiesIni
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TestingProperties));
        /// <summary>
        /// Lazy: the INI is read on the first use of Instance, once per process, with thread-safe
        /// creation.
        /// </summary>
        private static readonly Lazy<TestingProperties> _instance = new Lazy<TestingProperties>(() => new TestingProperties());

        public static TestingProperties Instance => _instance.Value;

        public bool TestMode { get; set; }
        public bool AlreadyDecrypted { get; set; }
        public bool TestDisableAcl { get; set; }
        public DateTime? OverrideFilteringDay { get; set; }
        public DateTime? OverrideStateRefreshDay { get; set; }
        public string NTPServer { get; set; }
        /// <summary>
        /// Starts empty, so a missing, empty or unreadable override value leaves an empty list,
        /// never null.
        /// </summary>
        public List<ConfigurationOverride> ConfigurationOverrides { get; set; } = new List<ConfigurationOverride>();
        public List<string> ProviderWhitelist { get; set; }
        public List<string> ProviderBlacklist { get; set; }

        private TestingProperties()
        {
            TestMode = _INI_FILE.GetBoolSetting(INI_SECTION_DEBUG, TEST_MODE, false);
            AlreadyDecrypted = _INI_FILE.GetBoolSetting(INI_SECTION_DEBUG, "AlreadyDecrypted", false);
            TestDisableAcl = _INI_FILE.GetBoolSetting(INI_SECTION_DEBUG, "TestDisableAcl", false);
            OverrideFilteringDay = ReadDate("OverrideFilteringDay");
            OverrideStateRefreshDay = ReadDate("OverrideStateRefreshDay");
            // Falls back to the public Windows time server when the key is absent.
            NTPServer = _INI_FILE.GetStringSetting(INI_SECTION_DEBUG, "NTPServer", "time.windows.com");
            ProviderWhitelist = ReadList("ProviderWhitelist");
            ProviderBlacklist = ReadList("ProviderBlacklist");
            try
            {
                string overrides = _INI_FILE.GetStringSetting(INI_SECTION_DEBUG, "ConfigurationOverrides", null);
                if (!string.IsNullOrEmpty(overrides))
                {
                    // ?? keeps the empty list when the JSON is the literal null.
                    ConfigurationOverrides = JsonConvert.DeserializeObject<List<ConfigurationOverride>>(overrides) ?? ConfigurationOverrides;
                }
            }
            catch (Exception e)
            {
                // A malformed value is logged and ignored; the settings read above keep their
                // values.
                LOG.Warn("Unable to read the configuration overrides of the [Debug] section", e);
            }
        }

        private static DateTime? ReadDate(string key)
        {
            string value = _INI_FILE.GetStringSetting(INI_SECTION_DEBUG, key, null);
            // Parsed with the invariant culture; an unset or unparsable value gives null, meaning
            // no override.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) ? date : (DateTime?)null;
        }

        private static List<string> ReadList(string key)
        {
            string value = _INI_FILE.GetStringSetting(INI_SECTION_DEBUG, key, null);
            // "a, b,,c" gives "a", "b", "c"; an unset key gives an empty list, never null.
            return (value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
        }
    }
}
