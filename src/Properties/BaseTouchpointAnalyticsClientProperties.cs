/*
 * Exposes settings that other code reads, each delegated to one of the two INI-backed classes.
 * Transmission counts as enabled only when both the state INI and the properties INI allow it, and
 * each of those defaults to true when its key is absent.
 */
using Microsoft.Win32;
using System.ServiceProcess;
using log4net;


namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    public class BaseTouchpointAnalyticsClientProperties
    {
        public static bool TransmissionEnabled
        {
            get
            {
                return BaseTouchpointAnalyticsClientStateIni.TransmissionEnabled && BaseTouchpointAnalyticsClientPropertiesIni.TransmissionEnabled;
            }
        }

        public static string AccountName
        {
            get
            {
                return BaseTouchpointAnalyticsClientPropertiesIni.AccountName;
            }
        }

        public static string TouchpointAnalyticsClientID
        {
            get
            {
                return BaseTouchpointAnalyticsClientPropertiesIni.TouchpointAnalyticsClientID;
            }
        }
    }
}
