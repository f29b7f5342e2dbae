using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class ConsentConfigurationTests : IDisposable
    {
        private const string Agent = @"SOFTWARE\Velvito-Calmelix\IXVEVO Touchpoint Manager\Agent";
        private const string Manager = @"SOFTWARE\Policies\Velvito-Calmelix\IXVEVO Touchpoint Manager";
        private readonly string _consentFile = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "consentconfig.json");
        private readonly string _serialFile = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "serialcache.bin");
        private readonly byte[] _consentBefore;
        private readonly bool _serialExisted;
        private readonly bool _identitySeeded;
        /// <summary>
        /// Test two expects exactly these defaults in the event message, so change both together.
        /// </summary>
        private readonly List<ConfigurationOverride> _overrides = new List<ConfigurationOverride>
        {
            new ConfigurationOverride { Configuration = "cccConfigDefaults", Value = JObject.Parse(@"{ ""deviceHealth"": true, ""swInventory"": false, ""byod"": false }") }
        };

        public ConsentConfigurationTests()
        {
            Library.Start();
            TestingProperties.Instance.ConfigurationOverrides.AddRange(_overrides);
            // The earlier consent file is kept and then deleted, so GetConsent has to fetch a new
            // one. Dispose restores it.
            _consentBefore = File.Exists(_consentFile) ? File.ReadAllBytes(_consentFile) : null;
            File.Delete(_consentFile);
            // Dispose deletes the serial cache only if this test created it.
            _serialExisted = File.Exists(_serialFile);
            using (var manager = Registry.LocalMachine.CreateSubKey(Manager))
            {
                // Identity is seeded only when it is absent, so an existing serial is kept.
                // Dispose removes only what was seeded here.
                _identitySeeded = manager.GetValue("Identity") == null;
                if (_identitySeeded)
                {
                    manager.SetValue("Identity", "ConsentConfigurationTests-serial");
                }
            }
        }

        private static void SetEndpoint(string url)
        {
            using (var agent = Registry.LocalMachine.CreateSubKey(Agent))
            {
                // This points the client at the test's endpoint.
                agent.SetValue("TAEndpointURL", url);
            }
        }

        [Fact]
        public void ConsentComesFromTheDeviceConfigurationDownloadedForTheSerial()
        {
            using (var server = new LocalHttpServer(request => new KeyValuePair<int, string>(200, @"{ ""deviceHealth"": false, ""softwareInventory"": true }")))
            {
                SetEndpoint(server.Url);

                Assert.False(ConsentConfigurationFile.GetConsent(ConsentConfigurationFile.DEVICEHEALTH, true));
                Assert.True(ConsentConfigurationFile.GetConsent(ConsentConfigurationFile.SOFTWAREINVENTORY, false));
                // A consent that the download leaves out comes back true here, matching the
                // default that was passed.
                Assert.True(ConsentConfigurationFile.GetConsent(ConsentConfigurationFile.PATCHMANAGEMENT, true));

                string md5 = CryptoUtils.HashWithMD5(ConsentConfigurationFile.DeviceSerialNumber);
                // The URL carries the MD5 of the serial. Only one request is made, so all three
                // lookups share one download.
                Assert.Equal(server.Url + "services/ccc-device-config/1.0/job/device/" + md5 + "/config", Assert.Single(server.Requests));
            }
        }

        [Fact]
        public void WithTheServerDownTheConfiguredDefaultsAreUsedAndAnEventIsWritten()
        {
            // Set one second back because event log times are kept in whole seconds.
            DateTime start = DateTime.Now.AddSeconds(-1);
            // Nothing listens on a free port, so the download fails.
            SetEndpoint("http://127.0.0.1:" + LocalHttpServer.FreePort() + "/");

            // The configured default wins over the argument here: passing false still gives true.
            Assert.True(ConsentConfigurationFile.GetConsent(ConsentConfigurationFile.DEVICEHEALTH, false));
            Assert.False(ConsentConfigurationFile.GetConsent(ConsentConfigurationFile.SOFTWAREINVENTORY, true));

            // Last takes the newest match, since earlier runs can have written the same message.
            EventLogEntry entry = new EventLog(EventLogUtils.HPAnalyticsLogName).Entries.Cast<EventLogEntry>()
                .Last(e => e.TimeWritten >= start && e.Message.Contains("Using Default CC-Config"));
            Assert.Equal((int)WindowsEventCodes.DefaultConsent, entry.InstanceId);
            Assert.Equal("[ConsentConfigurationFile].[1] Using Default CC-Config \"DeviceHealth : True, SoftwareInventory : False, BYOD : False\".", entry.Message);
        }

        public void Dispose()
        {
            _overrides.ForEach(o => TestingProperties.Instance.ConfigurationOverrides.Remove(o));
            File.Delete(_consentFile);
            if (_consentBefore != null)
            {
                File.WriteAllBytes(_consentFile, _consentBefore);
            }
            if (!_serialExisted)
            {
                File.Delete(_serialFile);
            }
            Registry.LocalMachine.DeleteSubKeyTree(Agent, false);
            using (var manager = Registry.LocalMachine.OpenSubKey(Manager, true))
            {
                if (_identitySeeded)
                {
                    manager?.DeleteValue("Identity", false);
                }
            }
            // Parent keys are removed only when empty, and each child is listed before its parent.
            foreach (string key in new[] { @"SOFTWARE\Velvito-Calmelix\IXVEVO Touchpoint Manager", @"SOFTWARE\Velvito-Calmelix", Manager })
            {
                using (var k = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (k != null && k.SubKeyCount == 0 && k.ValueCount == 0)
                    {
                        Registry.LocalMachine.DeleteSubKey(key, false);
                    }
                }
            }
        }
    }
}
