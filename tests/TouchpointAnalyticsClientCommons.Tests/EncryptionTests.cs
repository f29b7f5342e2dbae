using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Microsoft.Win32;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class EncryptionTests
    {
        private const string Policies = @"SOFTWARE\Policies\Velvito-Calmelix\IXVEVO Touchpoint Analytics Client";
        private const string Uninstall = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{24CB35EB-F445-4061-8C3A-67D5631996C5}";

        [Fact]
        public void EntropyIsCreatedOrMigratedInTheRegistryAndUsedToEncrypt()
        {
            Library.Start();
            string original = TaInstallerUtils.ContentStringFromPoliciesReg;
            try
            {
                // With false, a missing key is not an error, so the test runs the same on a clean
                // machine.
                Registry.LocalMachine.DeleteSubKeyTree(Policies, false);
                CryptoUtils.InitEnigmaAlgorithm();
                string created = TaInstallerUtils.ContentStringFromPoliciesReg;
                // A freshly created content string must be 88 characters long.
                Assert.Equal(88, created.Length);
                string secret = CryptoUtils.EncryptString("secret");
                Assert.NotEqual("secret", secret);
                Assert.Equal("secret", CryptoUtils.DecryptString(secret));

                Registry.LocalMachine.DeleteSubKeyTree(Policies, false);
                // With the policies key gone and only the uninstall entry holding Content,
                // initialising must copy it back to policies.
                Registry.LocalMachine.CreateSubKey(Uninstall).SetValue("Content", created);
                CryptoUtils.InitEnigmaAlgorithm();
                Assert.Equal(created, TaInstallerUtils.ContentStringFromPoliciesReg);
                // Text encrypted before the migration still decrypts, so the entropy itself was
                // carried over.
                Assert.Equal("secret", CryptoUtils.DecryptString(secret));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(Uninstall, false);
                // Restored and re-initialised so later tests encrypt with the machine's own
                // content and not the one made here.
                TaInstallerUtils.ContentStringFromPoliciesReg = original;
                CryptoUtils.InitEnigmaAlgorithm();
            }
        }
    }
}
