using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using Newtonsoft.Json.Linq;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class PowerHistoryTests
    {
        public PowerHistoryTests()
        {
            Library.Start();
        }

        [Fact]
        public void OpeningTheFormClearsTheHistory()
        {
            using (var form = new PowerOptimizationUtils())
            {
                form.Show();

                // Showing the form must leave the history file empty, apart from whitespace.
                Assert.Equal(string.Empty, File.ReadAllText(Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, "PowerOptimization.json")).Trim());
                form.Close();
            }
        }

        [Fact]
        public void CollectionWaitsAfterAResumeOnlyForListedProviders()
        {
            // Only PowerHistoryProvider is listed in pAllowed, so it is held back after a restart
            // or resume while OtherProvider may collect.
            var config = new ConfigurationOverride { Configuration = "dataCollector", Value = JObject.Parse("{'enable': true, 'elapsedTime': '01:00:00', 'pAllowed': 'PowerHistoryProvider'}") };
            TestingProperties.Instance.ConfigurationOverrides.Add(config);
            try
            {
                var helper = new DeviceInformationHelper();

                Assert.False(helper.CanCollectDataOnRestartOrResume("PowerHistoryProvider"));
                Assert.True(helper.CanCollectDataOnRestartOrResume("OtherProvider"));
            }
            finally
            {
                // The override lives on a shared singleton, so it is removed even when an
                // assertion fails.
                TestingProperties.Instance.ConfigurationOverrides.Remove(config);
            }
        }
    }
}
