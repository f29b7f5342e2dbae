using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums.DevicePolicyEnums;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    /// <summary>
    /// Proxy handler class
    /// </summary>
    public class Proxy
    {
        private static ILog LOG = LogManager.GetLogger(typeof(Proxy));
        private static string sid = string.Empty;
        private static TaConfigurationFile _config = TaConfigurationFile.Instance;

        static Proxy()
        {
            // The SID is captured once, when the type is first used; a later change of logged-on
            // user is not seen until the process restarts.
            sid = InteractiveProcess.GetSid();
        }

        /// <summary>
        /// Method to read agent auto config proxy url
        /// </summary>
        /// <returns>agent auto config proxy url string</returns>
        public static string ReadDaaSAgentAutoConfigProxyURL()
        {
            //Read auto config proxy url from registry
            return RegistryUtils.ReadValue(Registry.LocalMachine, $@"{TouchpointAnalyticsClientConstants.DAAS_REGISTRY_PATH}\IXVEVO Touchpoint Manager\Agent", "AutoConfigProxyUrl");
        }

        /// <summary>
        /// Method to read agent auto config static proxy url
        /// </summary>
        /// <returns>agent auto config proxy url string</returns>
        public static string ReadDaaSAgentIEProxyURL()
        {
            //Read static proxy url from registry
            return RegistryUtils.ReadValue(Registry.LocalMachine, $@"{TouchpointAnalyticsClientConstants.DAAS_REGISTRY_PATH}\IXVEVO Touchpoint Manager\Agent", "StaticProxy");
        }

        /// <summary>
        /// Method to read the AutoConfigUrl from the current logged on User
        /// </summary>
        /// <returns></returns>
        public static string ReadUserIEAutoConfigProxyURL()
        {
            //Read auto config proxy url from registry
            string autoConfigURL = string.Empty;
            if (!string.IsNullOrEmpty(sid))
            {
                // The user's IE settings are read from HKEY_USERS under that SID, which also works
                // from a service where the current-user hive is not the user's.
                autoConfigURL = RegistryUtils.ReadValue(Registry.Users, Path.Combine(sid, TouchpointAnalyticsClientConstants.UserIESettingsRegPath), TouchpointAnalyticsClientConstants.AutoConfigURL);
            }
            return autoConfigURL;
        }

        /// <summary>
        /// Method to read the ProxyEnabled flag from the current logged on User
        /// </summary>
        /// <returns></returns>
        public static bool IsIEStaticProxyEnabled()
        {
            if (!string.IsNullOrEmpty(sid))
            {
                var resultProxyEnable = RegistryUtils.ReadValue<Int32>(RegistryHive.Users, Path.Combine(sid, TouchpointAnalyticsClientConstants.UserIESettingsRegPath), TouchpointAnalyticsClientConstants.ProxyEnable);
                LOG.Warn($"proxyEnable = {resultProxyEnable}");

                // Registry value 0 means disabled; any nonzero value means enabled.
                return Convert.ToBoolean(resultProxyEnable);
            }

            return false;
        }

        /// <summary>
        /// Method to read the Proxy address from the current logged on User
        /// </summary>
        /// <returns></returns>
        public static string ReadUserIEStaticProxyURL()
        {
            //Only use it if proxyEnable is true
            if (IsIEStaticProxyEnabled())
            {
                // Reaching here means IsIEStaticProxyEnabled found a non-empty SID.
                return RegistryUtils.ReadValue(Registry.Users, Path.Combine(sid, TouchpointAnalyticsClientConstants.UserIESettingsRegPath), TouchpointAnalyticsClientConstants.ProxyServer);

            }
            return string.Empty;
        }

        /// <summary>
        /// Method to read agent auto config static proxy url
        /// </summary>
        /// <returns>agent auto config proxy url string</returns>
        public static string ReadGPOEnabledDaaSAgentIEProxyURL()
        {
            //Read static proxy url from registry
            return RegistryUtils.ReadValue(Registry.LocalMachine, $@"{TouchpointAnalyticsClientConstants.MellaDorPolicyRegistryPath}\IXVEVO Touchpoint Manager\GPO\ProxyPath", "StaticProxy");
        }

        /// <summary>
        /// Method to read agent auto config proxy url
        /// </summary>
        /// <returns>agent auto config proxy url string</returns>
        public static string ReadGPOEnabledDaaSAgentAutoConfigProxyURL()
        {
            //Read auto config proxy url from registry
            return RegistryUtils.ReadValue(Registry.LocalMachine, $@"{TouchpointAnalyticsClientConstants.MellaDorPolicyRegistryPath}\IXVEVO Touchpoint Manager\GPO\ProxyPath", "AutoConfigProxy");
        }

        public static bool IsEnableUserAuthProxy()
        {
            try
            {
                string userEnableAuthProxy = RegistryUtils.ReadValue(Registry.LocalMachine, $@"{TouchpointAnalyticsClientConstants.MellaDorPolicyRegistryPath}\IXVEVO Touchpoint Manager", "EnableUserAuthProxy").ToLower();
                // Only the text "true", in any letter case, enables it; a missing value throws on
                // ToLower, and the catch returns false.
                return userEnableAuthProxy == "true";
            }
            catch (Exception error)
            {
                string message = $"Error reading an entry from the registry EnableUserAuthProxy";
                LOG.Info(message, error);
            }
            return false;
        }

        public static bool IsEnableComputerAuthProxy()
        {
            try
            {
                string computerEnableAuthProxy = RegistryUtils.ReadValue(Registry.LocalMachine, $@"{TouchpointAnalyticsClientConstants.MellaDorPolicyRegistryPath}\IXVEVO Touchpoint Manager", "EnableComputerAuthProxy").ToLower();
                return computerEnableAuthProxy == "true";
            }
            catch (Exception error)
            {
                string message = $"Error reading an entry from the registry EnableComputerAuthProxy";
                LOG.Info(message, error);
            }
            return false;
        }

        /// <summary>
        /// Checks if Proxy-Authenticate is NTLM
        /// </summary>
        /// <param name="httpWebResponse"></param>
        /// <returns></returns>
        public static bool CheckValidNTMLAuthProxyProtocol(HttpWebResponse httpWebResponse)
        {
            bool isAuthProxyValid = true;
            try
            {
                // Only the first Proxy-Authenticate value is checked. Non-NTLM schemes count as
                // valid, and a missing header throws, which is treated as invalid.
                if (httpWebResponse.Headers.GetValues("Proxy-Authenticate").FirstOrDefault().ToUpper().Equals("NTLM"))
                {
                    isAuthProxyValid = IsNTMLv2AuthProxySupported();
                }
            }
            catch (Exception error)
            {
                LOG.Info($"Web Exception when trying to check auth proxy protocol is valid. Details: {error.Message}");
                isAuthProxyValid = false;
            }
            LOG.Warn($"Is Auth Proxy Protocol Valid: {isAuthProxyValid}");
            return isAuthProxyValid;
        }

        /// <summary>
        /// Checks if NTLMv2 is supported
        /// </summary>
        /// <returns></returns>
        public static bool IsNTMLv2AuthProxySupported()
        {
            try
            {
                int computerEnableNTLMv2Entry = RegistryUtils.ReadValue<int>(RegistryHive.LocalMachine, $@"SYSTEM\CurrentControlSet\Control\Lsa\", "lmcompatibilitylevel");

                // An LmCompatibilityLevel of 3 or higher means NTLMv2 is sent, so 0 to 2 report
                // unsupported.
                return computerEnableNTLMv2Entry >= 3;
            }
            catch (Exception error)
            {
                string message = $"Error reading an entry from the registry NTLM Compatibility Level";
                LOG.Info(message, error);
            }
            return false;
        }

        /// <summary>
        /// Method to get list of proxy url
        /// </summary>
        /// <returns>Returns list of proxies</returns>
        public static List<string> GetListOfAutoConfigProxyUrl(string DestinationUrl, string PacUri)
        {
            try
            {
                var pacResult = GetProxyForUrlUsingPac(DestinationUrl, PacUri);
                // A PAC result can list several proxies separated by semicolons or spaces, so each
                // piece becomes its own entry. A null result throws here and is returned as an
                // empty list.
                return pacResult.Split(new char[] { ';', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Method to get if proxy url from pac file
        /// </summary>
        /// <param name="DestinationUrl"></param>
        /// <param name="PacUri"></param>
        /// <returns></returns>
        private static string GetProxyForUrlUsingPac(string DestinationUrl, string PacUri)
        {
            // The session opens with the default-proxy access type. The handle is closed right
            // after the lookup, on both success and failure.
            var sessionHandle = Win32ProxyApi.WinHttpOpen("User", Win32ProxyApi.WINHTTP_ACCESS_TYPE_DEFAULT_PROXY, IntPtr.Zero, IntPtr.Zero, 0);

            var AutoProxyOptions = new Win32ProxyApi.WINHTTP_AUTOPROXY_OPTIONS();
            var ProxyInfo = new Win32ProxyApi.WINHTTP_PROXY_INFO();

            AutoProxyOptions.dwFlags = Win32ProxyApi.WINHTTP_AUTOPROXY_CONFIG_URL;
            // These auto-detect flags are set, but only CONFIG_URL is in dwFlags, so only the
            // given PAC URL is used.
            AutoProxyOptions.dwAutoDetectFlags =
                (Win32ProxyApi.WINHTTP_AUTO_DETECT_TYPE_DHCP | Win32ProxyApi.WINHTTP_AUTO_DETECT_TYPE_DNS_A);
            AutoProxyOptions.lpszAutoConfigUrl = PacUri;

            var returnValue = Win32ProxyApi.WinHttpGetProxyForUrl(
                sessionHandle,
                DestinationUrl,
                ref AutoProxyOptions,
                ref ProxyInfo);

            Win32ProxyApi.WinHttpCloseHandle(sessionHandle);

            if (returnValue)
                return ProxyInfo.lpszProxy;
            else
            {
                // Failure is written to the console, not the log, and null is returned for the
                // caller to handle.
                Console.WriteLine("Error: {0}", Marshal.GetLastWin32Error());
                return null;
            }
        }

        /// <summary>
        /// Method to get current user internet explorer config
        /// </summary>
        /// <returns></returns>
        public static string GetIEProxySettings()
        {
            try
            {
                var proxyConfig = new Win32ProxyApi.WINHTTP_CURRENT_USER_IE_PROXY_CONFIG();

                // try to get current IE settings of current user
                Win32ProxyApi.WinHttpGetIEProxyConfigForCurrentUser(ref proxyConfig);

                return proxyConfig.lpszProxy;
            }
            catch (Exception)
            {

            }

            return string.Empty;
        }

        /// <summary>
        /// Method to get all auto config proxy urls whose resolution is dependent on user
        /// Note: Has different result for service and user run process
        /// </summary>
        /// <returns>Returns all auto config proxy urls for user</returns>
        public static List<ProxyList> GetAllUserIEEnabledProxyURLs(string address)
        {
            var proxyListCollection = new List<ProxyList>();
            var autoConfigUrl = ReadUserIEAutoConfigProxyURL();
            // An empty or missing auto-config URL makes the lookup fail, which yields an empty
            // list that is filtered out later.
            proxyListCollection.Add(new ProxyList(PolicyEnum.ProxyDynamic, "IE", GetListOfAutoConfigProxyUrl(address, autoConfigUrl)));

            var staticProxyURL = ReadUserIEStaticProxyURL();
            proxyListCollection.Add(new ProxyList(PolicyEnum.ProxyStatic, "IE", staticProxyURL));

            return proxyListCollection;
        }

        /// <summary>
        /// Method to get all auto config proxy urls whose resolution is dependent on GPO
        /// Note: Has different result for service and user run process
        /// </summary>
        /// <returns>Returns all auto config proxy urls for GPO</returns>
        public static List<ProxyList> GetAllGPOEnabledProxyURLs(string address)
        {
            var proxyListCollection = new List<ProxyList>();
            var autoConfigUrl = ReadGPOEnabledDaaSAgentAutoConfigProxyURL();
            proxyListCollection.Add(new ProxyList(PolicyEnum.ProxyDynamic, "GPO", GetListOfAutoConfigProxyUrl(address, autoConfigUrl)));

            var staticProxyURL = ReadGPOEnabledDaaSAgentIEProxyURL();
            proxyListCollection.Add(new ProxyList(PolicyEnum.ProxyStatic, "GPO", staticProxyURL));

            return proxyListCollection;
        }

        /// <summary>
        /// Method to get all Daas Enabled proxy URLs
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static List<ProxyList> GetAllDaaSEnabledProxyURLs(string address)
        {
            var proxyListCollection = new List<ProxyList>();
            var autoConfigUrl = ReadDaaSAgentAutoConfigProxyURL();
            // Agent registry entries are labelled "IE" too, so GetDeviceProxyMethodValue reports
            // them as IE.
            proxyListCollection.Add(new ProxyList(PolicyEnum.ProxyDynamic, "IE", GetListOfAutoConfigProxyUrl(address, autoConfigUrl)));

            var staticProxyURL = ReadDaaSAgentIEProxyURL();
            proxyListCollection.Add(new ProxyList(PolicyEnum.ProxyStatic, "IE", staticProxyURL));

            return proxyListCollection;
        }

        /// <summary>
        /// Method to get all auto config proxy urls
        /// </summary>
        public static List<ProxyList> GetAllProxyURLList(string address)
        {
            // Order sets priority: policy entries first, then the user's IE settings, then the
            // agent registry entries.
            List<ProxyList> proxyListResult = new List<ProxyList>();

            ////First Select the proxy as per GPO Auto detect settings
            proxyListResult.AddRange(GetAllGPOEnabledProxyURLs(address)); ////Enter only if Org admins have configured proxy settings in GPO

            ////Check for IE proxy setting
            proxyListResult.AddRange(GetAllUserIEEnabledProxyURLs(address));

            ////Finally the proxy
            proxyListResult.AddRange(GetAllDaaSEnabledProxyURLs(address));

            if (proxyListResult != null)
            {
                // Sources that produced no proxy are dropped, so an empty list means nothing is
                // configured anywhere.
                proxyListResult = proxyListResult.Where(item => item.ListOfProxy?.Count > 0)?.ToList();
            }

            return proxyListResult;
        }


    }

    [DataContract]
    public class ProxyList
    {
        [DataMember]
        public PolicyEnum ProxyMethod { get; private set; }
        [DataMember]
        public List<string> ListOfProxy { get; private set; }
        [DataMember]
        public string ProxyType { get; private set; }

        public ProxyList(PolicyEnum proxyMethod, string proxyType, List<string> proxies)
        {
            ProxyMethod = proxyMethod;
            ProxyType = string.IsNullOrEmpty(proxyType) ? string.Empty : proxyType.Trim();
            // Null becomes an empty list, so ListOfProxy is never null after construction.
            ListOfProxy = proxies == null ? new List<string>() : proxies;
        }

        public ProxyList(PolicyEnum proxyMethod, string proxyType, string proxyUrl)
        {
            ProxyMethod = proxyMethod;
            ProxyType = string.IsNullOrEmpty(proxyType) ? string.Empty : proxyType.Trim();

            if (ListOfProxy == null)
            {
                ListOfProxy = new List<string>();
            }

            // An empty or null URL gives an empty list, which GetAllProxyURLList later filters
            // out.
            if (!string.IsNullOrEmpty(proxyUrl))
            {
                ListOfProxy.Add(proxyUrl);
            }
        }

        /// <summary>
        /// Get Proxy Method
        /// </summary>
        /// <returns></returns>
        public MethodEnum GetDeviceProxyMethodValue()
        {
            if (ProxyType == "GPO" && this.ListOfProxy != null && this.ListOfProxy.Count > 0)
            {
                return MethodEnum.GPO;
            }
            else if (ProxyType == "IE" && this.ListOfProxy != null && this.ListOfProxy.Count > 0)
            {
                return MethodEnum.IE;
            }
            return MethodEnum.None;
        }

    }

    public class ProxyObjectComparer : IEqualityComparer<ProxyList>
    {
        public bool Equals(ProxyList x, ProxyList y)
        {
            if (x.ProxyType == y.ProxyType && x.ProxyMethod == y.ProxyMethod)
            {
                // This is a one-way subset check: x equals y when every proxy in x is also in y,
                // so Equals(x, y) and Equals(y, x) can differ. The hash leaves out the list so it
                // stays consistent with this.
                if (x.ListOfProxy.All(y.ListOfProxy.Contains))
                {
                    return true;
                }
            }
            return false;
        }

        public int GetHashCode(ProxyList obj)
        {
            return (obj.ProxyType?.GetHashCode() ?? 0) ^ obj.ProxyMethod.GetHashCode();
        }
    }

    public class ProxyStringComparer : IEqualityComparer<String>
    {
        public bool Equals(String x, String y)
        {
            // Proxy strings are compared without regard to case; a null argument throws.
            return x.ToLower() == y.ToLower();
        }

        public int GetHashCode(String obj)
        {
            return obj.ToLower().GetHashCode();
        }
    }

    public class Win32ProxyApi
    {
        #region Web Request Api constants

        // http://msdn.microsoft.com/en-us/library/aa384122(VS.85).aspx

        public const int WINHTTP_ACCESS_TYPE_DEFAULT_PROXY = 0;
        public const int WINHTTP_ACCESS_TYPE_NO_PROXY = 1;
        public const int WINHTTP_ACCESS_TYPE_NAMED_PROXY = 3;

        // http://msdn.microsoft.com/en-us/library/aa383153(v=VS.85).aspx
        public const int WINHTTP_AUTOPROXY_AUTO_DETECT = 1;
        public const int WINHTTP_AUTOPROXY_CONFIG_URL = 2;
        public const int WINHTTP_AUTOPROXY_RUN_INPROCESS = 0x00010000;
        public const int WINHTTP_AUTOPROXY_RUN_OUTPROCESS_ONLY = 0x00020000;

        // http://msdn.microsoft.com/en-us/library/aa384123(v=VS.85).aspx
        public const int WINHTTP_AUTO_DETECT_TYPE_DHCP = 1;
        public const int WINHTTP_AUTO_DETECT_TYPE_DNS_A = 2;

        #endregion

        #region Web Request Api structs

        // http://msdn.microsoft.com/en-us/library/aa384123(v=VS.85).aspx
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINHTTP_AUTOPROXY_OPTIONS
        {
            [MarshalAs(UnmanagedType.U4)]
            public int dwFlags;
            [MarshalAs(UnmanagedType.U4)]
            public int dwAutoDetectFlags;
            public string lpszAutoConfigUrl;
            public IntPtr lpvReserved;
            [MarshalAs(UnmanagedType.U4)]
            public int dwReserved;
            public bool fAutoLoginIfChallenged;
        }

        // http://msdn.microsoft.com/en-us/library/aa384097(v=VS.85).aspx
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINHTTP_PROXY_INFO
        {
            [MarshalAs(UnmanagedType.U4)]
            public int dwAccessType;
            public string lpszProxy;
            public string lpszProxyBypass;
        }            // must invoke GlobalFree() on lpszProxy and lpszProxyBypass

        // https://msdn.microsoft.com/en-us/library/windows/desktop/aa384098(v=vs.85).aspx
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
        {
            public bool fAutoDetect;
            public string lpszAutoConfigUrl;     // invoke GlobalFree on non-null return values
            public string lpszProxy;             // invoke GlobalFree on non-null return values
            public string lpszProxyBypass;       // invoke GlobalFree on non-null return values
        }

        #endregion

        #region Web Request Api functions

        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool WinHttpGetProxyForUrl(
            IntPtr hSession,
            string lpcwszUrl,
            ref WINHTTP_AUTOPROXY_OPTIONS pAutoProxyOptions,
            ref WINHTTP_PROXY_INFO pProxyInfo);

        // The WinHttpOpen function initializes, for an application, the use of WinHTTP functions and returns a WinHTTP-session handle.
        // http://msdn.microsoft.com/en-us/library/aa384096(v=VS.85).aspx
        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr WinHttpOpen(
            string pwszUserAgent,
            int dwAccessType,
            IntPtr pwszProxyName,
            IntPtr pwszProxyBypass,
            int dwFlags);

        // http://msdn.microsoft.com/en-us/library/aa384090(v=VS.85).aspx
        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool WinHttpCloseHandle(IntPtr hInternet);
        #endregion

        [DllImport("winhttp.dll", SetLastError = true)]
        public static extern bool WinHttpGetIEProxyConfigForCurrentUser(ref WINHTTP_CURRENT_USER_IE_PROXY_CONFIG pProxyConfig);


        [DllImport("kernel32.dll")]
        public static extern int GetLastError();
    }
}
