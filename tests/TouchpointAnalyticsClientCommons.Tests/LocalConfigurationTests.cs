using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration.LocalConfiguration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Newtonsoft.Json;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class LocalConfigurationTests : IDisposable
    {
        /// <summary>
        /// This is the real local configuration file. The constructor notes whether it existed and
        /// whether overrides were enabled, so Dispose can restore both.
        /// </summary>
        private readonly string _file = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, TouchpointAnalyticsClientConstants.LocalConfigurationName);
        private readonly bool _fileExisted;
        private readonly bool _wasEnabled;

        public LocalConfigurationTests()
        {
            Library.Start();
            _fileExisted = File.Exists(_file);
            _wasEnabled = TaLocalConfiguration.Instance().LocalConfigurationEnabled;
        }

        [Fact]
        public void AnEnabledLocalOverrideIsReadInsteadOfTheCachedValueUntilRemoved()
        {
            TaLocalConfiguration local = TaLocalConfiguration.Instance();
            TaConfigurationFile config = TaConfigurationFile.Instance;

            local.AddOrUpdateConfigurationValue("sample.name", "local");
            // While local configuration is disabled, the override is stored but ignored and the
            // cached value is read.
            Assert.Equal("cached", config.ReadString("sample.name"));

            local.LocalConfigurationEnabled = true;
            local.AddOrUpdateConfigurationValue("sample.name", "updated");
            Assert.Equal("updated", config.ReadString("sample.name"));
            // The file on disk holds encrypted JSON. Decrypted, it must show the enabled flag and
            // the latest value.
            var saved = JsonConvert.DeserializeObject<LocalConfigurationProperties>(CryptoUtils.DecryptString(File.ReadAllText(_file)));
            Assert.True(saved.LocalConfigurationEnabled);
            Assert.Equal("updated", Assert.Single(saved.ConfigurationOverrides, o => o.Configuration == "sample.name").Value);

            local.RemoveConfiguration("sample.name");
            Assert.Equal("cached", config.ReadString("sample.name"));
        }

        public void Dispose()
        {
            TaLocalConfiguration.Instance().RemoveConfiguration("sample.name");
            TaLocalConfiguration.Instance().LocalConfigurationEnabled = _wasEnabled;
            // Delete the file only if this test created it.
            if (!_fileExisted)
            {
                File.Delete(_file);
            }
        }
    }
}
