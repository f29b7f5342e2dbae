using System;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using Microsoft.Win32;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Facts the installer leaves behind: the DPAPI entropy strings under the suite's uninstall
    /// key and under the policies key, the deployers, the deployer consent and whether the client
    /// MSI is installed.
    /// </summary>
    public static class TaInstallerUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TaInstallerUtils));

        private const string ENTROPY_VALUE_NAME = "Content";

        private static string UninstallRegistryPath =>
            (Environment.Is64BitOperatingSystem ? @"SOFTWARE\Wow6432Node" : "SOFTWARE") +
            @"\Microsoft\Windows\CurrentVersion\Uninstall\" + TouchpointAnalyticsClientConstants.TM_SUITE_GUID;

        private static string PoliciesRegistryPath =>
            TouchpointAnalyticsClientConstants.VelvitoCalmelixPolicyRegistryPath + @"\" + TouchpointAnalyticsClientConstants.APPLICATION_NAME_LONG;

        public static string ContentStringFromUninstallReg => ReadEntropy(UninstallRegistryPath);

        public static string ContentStringFromPoliciesReg
        {
            get { return ReadEntropy(PoliciesRegistryPath); }
            set
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PoliciesRegistryPath))
                {
                    key.SetValue(ENTROPY_VALUE_NAME, value, RegistryValueKind.String);
                }
            }
        }

        public static string Deployers => BaseTouchpointAnalyticsClientPropertiesIni.Deployers;

        public static OwnerShipUtils.ConsentEnum HasDeployerConsent => OwnerShipUtils.GetDepolyerConsent();

        /// <summary>
        /// Copies the entropy an older installer left under the uninstall key to the policies key,
        /// unless the policies key holds one already.
        /// </summary>
        public static void MigrateEntropyFromUnitallRegToPoliciesReg()
        {
            try
            {
                string uninstallEntropy = ContentStringFromUninstallReg;
                if (!string.IsNullOrEmpty(uninstallEntropy) && string.IsNullOrEmpty(ContentStringFromPoliciesReg))
                {
                    ContentStringFromPoliciesReg = uninstallEntropy;
                    LOG.Info("Entropy migrated from the uninstall key to the policies key.");
                }
            }
            catch (Exception ex)
            {
                LOG.Error("Error migrating the entropy to the policies key :: " + ex.Message);
            }
        }

        /// <summary>
        /// True when Windows Installer knows no product of the client's upgrade code, or cannot be
        /// asked.
        /// </summary>
        public static bool IsTACMSINotInstalled()
        {
            try
            {
                StringBuilder productCode = new StringBuilder(39);
                return NativeMethods.MsiEnumRelatedProducts(TouchpointAnalyticsClientConstants.TM_UPGRADE_CODE, 0, 0, productCode) != NativeMethods.NoError;
            }
            catch (Exception ex)
            {
                LOG.Warn("Unable to ask Windows Installer for the client MSI :: " + ex.Message);
                return true;
            }
        }

        private static string ReadEntropy(string subKey)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
            {
                return key?.GetValue(ENTROPY_VALUE_NAME) as string;
            }
        }
    }
}
