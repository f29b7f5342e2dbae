/*
 * Reads and writes the General section of TouchpointAnalyticsClientProperties.ini in the common
 * data folder through one shared IniParser. Each getter asks the parser on every access, passing
 * its own default, and each setter hands the value to AddSetting. The Debug section name and the
 * TestMode key are protected so derived classes can reach them.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// This class groups all the properties which the TouchpointAnalyticsClient and TouchpointAnalyticsClientService has access to.
    /// This class is backed by an INI file. Loading a BaseTouchpointAnalyticsClientPropertiesIni object will load the INI file and set all constants accordingly.
    /// </summary>   
    public class BaseTouchpointAnalyticsClientPropertiesIni
    {
        #region Members

        #region Paths

        /// <summary>
        /// Static fields initialize in textual order, so this path must stay declared before
        /// _INI_FILE, which is built from it at type load.
        /// </summary>
        protected static string INI_PATH = string.Format("{0}\\TouchpointAnalyticsClientProperties.ini", TouchpointAnalyticsClientConstants.CommonDataFolderPath);

        #endregion Paths


        /// <summary>
        /// One parser per class, shared by every accessor here and visible to derived classes.
        /// </summary>
        protected static IniParser _INI_FILE = IniParser.ForFile(INI_PATH);
        #region Regions

        /*----------------------------------------------------------
         *                        GENERAL
         *--------------------------------------------------------*/
        protected const string INI_SECTION_GENERAL = "General";

        /*--------------------------------------------------------
         *                      ACCOUNT_NAME
         *--------------------------------------------------------*/
        private const string ACCOUNT_NAME = "AccountName";

        /*---------------------------------------------------------
         *                      ACTIVE_HEALTH_ID
         *---------------------------------------------------------*/
        private const string ACTIVE_HEALTH_ID = "TouchpointAnalyticsClientID";

        /*---------------------------------------------------------
         *                      TRANSMISSION_ENABLED
         *---------------------------------------------------------*/
        private const string TRANSMISSION_ENABLED = "TransmissionEnabled";

        /*---------------------------------------------------------
        *                      ConfigurationUpdateEnabled
        *---------------------------------------------------------*/
        private const string CONFIG_UPDATE_ENABLED = "ConfigurationUpdateEnabled";

        /*---------------------------------------------------------
         *                      JSON_RETENTION
         *---------------------------------------------------------*/
        private const string JSON_RETENTION = "JsonRetention";

        /*---------------------------------------------------------
         *                      OPTIN
         *---------------------------------------------------------*/
        private const string OPTIN = "OptIn";

        /*---------------------------------------------------------
         *                      DEPLOYERS
         *---------------------------------------------------------*/
        private const string DEPLOYERS = "Deployers";


        /*---------------------------------------------------------
         *                      DEBUG
         *---------------------------------------------------------*/
        protected const string INI_SECTION_DEBUG = "Debug";

        /// <summary>
        /// Read by TestingProperties.
        /// </summary>
        protected const string TEST_MODE = "TestMode";
        #endregion Regions

        #endregion Members

        #region Accessors

        /// <summary>
        /// Null is the default, so an absent key reads as null rather than as an empty string.
        /// </summary>
        public static string AccountName
        {
            get
            {
                return _INI_FILE.GetStringSetting(INI_SECTION_GENERAL, ACCOUNT_NAME, null);
            }
            set
            {
                _INI_FILE.AddSetting(INI_SECTION_GENERAL, ACCOUNT_NAME, value);
            }
        }

        /// <summary>
        /// Stored under the key TouchpointAnalyticsClientID; null when that key is absent.
        /// </summary>
        public static string TouchpointAnalyticsClientID
        {
            get
            {
                return _INI_FILE.GetStringSetting(INI_SECTION_GENERAL, ACTIVE_HEALTH_ID, null);
            }
            set
            {
                _INI_FILE.AddSetting(INI_SECTION_GENERAL, ACTIVE_HEALTH_ID, value);
            }
        }

        /// <summary>
        /// Defaults to true. BaseTouchpointAnalyticsClientProperties combines it with the state
        /// INI's flag of the same name, so setting it here alone cannot enable transmission.
        /// </summary>
        public static bool TransmissionEnabled
        {
            get
            {
                return _INI_FILE.GetBoolSetting(INI_SECTION_GENERAL, TRANSMISSION_ENABLED, true);
            }
            set
            {
                _INI_FILE.AddSetting(INI_SECTION_GENERAL, TRANSMISSION_ENABLED, value);
            }
        }

        /// <summary>
        /// Defaults to true when the ConfigurationUpdateEnabled key is absent.
        /// </summary>
        public static bool ConfigFileUpdateEnabled
        {
            get
            {
                return _INI_FILE.GetBoolSetting(INI_SECTION_GENERAL, CONFIG_UPDATE_ENABLED, true);
            }
            set
            {
                _INI_FILE.AddSetting(INI_SECTION_GENERAL, CONFIG_UPDATE_ENABLED, value);
            }
        }

        /// <summary>
        /// Defaults to false, the only non-nullable boolean in this class that starts off.
        /// </summary>
        public static bool JsonRetention
        {
            get
            {
                return _INI_FILE.GetBoolSetting(INI_SECTION_GENERAL, JSON_RETENTION, false);
            }
            set
            {
                _INI_FILE.AddSetting(INI_SECTION_GENERAL, JSON_RETENTION, value);
            }
        }

        /// <summary>
        /// Nullable with a null default, so callers can tell an unset OptIn from an explicit false.
        /// </summary>
        public static bool? OptIn
        {
            get
            {
                return _INI_FILE.GetBoolSetting(INI_SECTION_GENERAL, OPTIN, null);
            }
            set
            {
                _INI_FILE.AddSetting(INI_SECTION_GENERAL, OPTIN, value);
            }
        }

        /// <summary>
        /// Null when the key is absent. TouchpointAnalyticsClientConstants.ApplicationName appends
        /// a Deployers value, read through TaInstallerUtils, to the short name.
        /// </summary>
        public static string Deployers
        {
            get
            {
                return _INI_FILE.GetStringSetting(INI_SECTION_GENERAL, DEPLOYERS, null);
            }
            set
            {
                _INI_FILE.AddSetting(INI_SECTION_GENERAL, DEPLOYERS, value);
            }
        }
        
        #endregion
    }
}
