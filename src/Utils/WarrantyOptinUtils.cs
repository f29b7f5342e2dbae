/*
 * Reports whether the Optin registry value under the Warranty key below the product path in
 * HKEY_LOCAL_MACHINE equals "1"; any other or missing value means false, and the choice is logged
 * at debug level.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class WarrantyOptinUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (WarrantyOptinUtils));

        public static bool GetWarrantyOptin()
        {
            var optin = "1".Equals(RegistryUtils.ReadValue(Registry.LocalMachine,
                TouchpointAnalyticsClientConstants.MellaDorRegistryPath + "\\HPActiveSupport\\HPSF\\Warranty",
                "Optin"));

            LOG.DebugFormat("User chose{0} to share data", optin ? "" : " NOT");

            return optin;
        }
    }
}
