/*
 * Holds runtime state in a separate TouchpointAnalyticsClientState.ini in the common data folder,
 * apart from the properties INI. Its only setting, TransmissionEnabled in the General section,
 * must be true together with the properties INI flag for BaseTouchpointAnalyticsClientProperties
 * to report transmission as enabled.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// This class groups the state values which the TouchpointAnalyticsClient and TouchpointAnalyticsClientService have access to.
    /// This class is backed by an INI file.
    /// </summary>
    public class BaseTouchpointAnalyticsClientStateIni
    {
        #region Members

        #region Paths

        /// <summary>
        /// Must stay declared before _INI_FILE, because static initializers run in textual order
        /// and the parser is built from this path.
        /// </summary>
        protected static string INI_PATH = string.Format("{0}\\TouchpointAnalyticsClientState.ini", TouchpointAnalyticsClientConstants.CommonDataFolderPath);

        #endregion Paths


        protected static IniParser _INI_FILE = IniParser.ForFile(INI_PATH);
        #region Regions

        /*----------------------------------------------------------
         *                        GENERAL
         *--------------------------------------------------------*/
        protected const string INI_SECTION_GENERAL = "General";

       
        /*---------------------------------------------------------
         *                      TRANSMISSION_ENABLED
         *---------------------------------------------------------*/
        private const string TRANSMISSION_ENABLED = "TransmissionEnabled";

        #endregion Regions

        #endregion Members

        #region Accessors

        /// <summary>
        /// Defaults to true when the key is absent; the setter writes the value through AddSetting.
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
        #endregion
    }
}
