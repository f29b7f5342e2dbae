using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json.Linq;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    /// <summary>
    /// Each test gets a new instance, so Dispose undoes the registry seed, the overrides and the
    /// consent file after every test, pass or fail.
    /// </summary>
    public class RegistryFactsTests : IDisposable
    {
        private const string Agent = @"SOFTWARE\MellaDor\IXVEVO Touchpoint Manager\Agent";
        private readonly RegistrySeed _seed = new RegistrySeed();
        private readonly ConfigurationOverride _defaults = new ConfigurationOverride { Configuration = "cccConfigDefaults" };
        private readonly ConfigurationOverride _byod = new ConfigurationOverride { Configuration = "cccConfigDefaults.byod", Value = true };
        private readonly ConfigurationOverride _blacklist = new ConfigurationOverride { Configuration = "blacklistByodProvider", Value = new JArray("Battery") };
        private readonly string _consentConfig = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "consentconfig.json");

        public RegistryFactsTests()
        {
            Library.Start();
        }

        public void Dispose()
        {
            _seed.Dispose();
            // TestingProperties.Instance is shared by every test in the process; an override left
            // in it would change later configuration reads.
            TestingProperties.Instance.ConfigurationOverrides.Remove(_defaults);
            TestingProperties.Instance.ConfigurationOverrides.Remove(_byod);
            TestingProperties.Instance.ConfigurationOverrides.Remove(_blacklist);
            File.Delete(_consentConfig);
        }

        [Fact]
        public void SeededFactsAreReadFromTheRegistry()
        {
            string support = TouchpointAnalyticsClientConstants.MellaDorRegistryPath + @"\HPActiveSupport";
            string windows = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            // Major, minor and UBR are passed as int so they are written as DWORD values; the rest
            // are strings.
            _seed.Set(Agent, "DeviceEnrolled", "true")
                .Set(Agent, "ValidatedCompanyName", "RegistryFactsTests")
                .Set(support, "Version", "9.3.1")
                .Set(support + @"\HPSF\Warranty", "Optin", "1")
                .Set(TouchpointAnalyticsClientConstants.VelvitoCalmelixRegistryPath + @"\HPActiveSupport\HPSF\Warranty", "Born_On_Date", "20150315")
                .Set(windows, "CurrentMajorVersionNumber", 10).Set(windows, "CurrentMinorVersionNumber", 0)
                .Set(windows, "CurrentBuild", "19045").Set(windows, "UBR", 3803);

            Assert.True(DaasHelper.DeviceIsEnrolled);
            Assert.True(LighthouseInformation.Installed);
            Assert.Equal("RegistryFactsTests", LighthouseInformation.AccountName);
            Assert.Equal("9.3.1", HpsaUtils.HpsaVersion);
            // Version 9.3.1 counts as at least 9.3 but not as at least 9.4.
            Assert.True(HpsaUtils.HPSAVersionBiggerOrEqualThan(9, 3));
            Assert.False(HpsaUtils.HPSAVersionBiggerOrEqualThan(9, 4));
            Assert.True(WarrantyOptinUtils.GetWarrantyOptin());
            // Born_On_Date is read as year, month, day: "20150315" gives 15 March 2015. It is
            // seeded under a different root path from the other support values.
            Assert.Equal(new DateTime(2015, 3, 15), SystemUtils.ReadBornOnDate());
            // Major.minor.build.UBR: 10, 0, "19045" and 3803 give "10.0.19045.3803".
            Assert.Equal("10.0.19045.3803", OSHelper.GetOSVersion());
        }

        [Fact]
        public void DeployerConsentFollowsTheDefaultConsentAndTheByodBlacklist()
        {
            TestingProperties.Instance.ConfigurationOverrides.Add(_defaults);
            TestingProperties.Instance.ConfigurationOverrides.Add(_byod);
            TestingProperties.Instance.ConfigurationOverrides.Add(_blacklist);

            // The overrides are already in the list; changing Value takes effect on the next
            // configuration read.
            _defaults.Value = JObject.Parse("{ 'deviceHealth': true, 'swInventory': true, 'byod': true }");
            // Deleted before each check so consent left in consentconfig.json by an earlier check
            // is not reused.
            File.Delete(_consentConfig);
            Assert.Equal(OwnerShipUtils.ConsentEnum.RestrictBlackListProvider, TaInstallerUtils.HasDeployerConsent);
            // The blacklist entry "Battery" refuses BatteryProvider but leaves DiskProvider.
            Assert.False(OwnerShipUtils.GetProviderHasConsent("BatteryProvider"));
            Assert.True(OwnerShipUtils.GetProviderHasConsent("DiskProvider"));

            // With deviceHealth off every provider is refused, blacklisted or not.
            _defaults.Value = JObject.Parse("{ 'deviceHealth': false, 'swInventory': true, 'byod': true }");
            File.Delete(_consentConfig);
            Assert.Equal(OwnerShipUtils.ConsentEnum.DisableAllProvider, OwnerShipUtils.GetDepolyerConsent());
            Assert.False(OwnerShipUtils.GetProviderHasConsent("DiskProvider"));
        }
    }
}
