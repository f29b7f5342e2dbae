using System;
using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using PowerOptimizationAttr = TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils.PowerOptimizationUtils.PowerOptimizationAttr;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class StatisticsTests
    {
        public StatisticsTests()
        {
            Library.Start();
        }

        internal static void WriteHistory(params PowerOptimizationAttr[] history)
        {
            var file = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, "PowerOptimization.json"));
            file.Directory.Create();
            File.WriteAllText(file.FullName, CryptoUtils.EncryptString(JsonConvert.SerializeObject(history)));
        }

        [Fact]
        public void DeviceTimeOnACCountsTheTimeAfterTheOnlyHistoryEntry()
        {
            WriteHistory(new PowerOptimizationAttr { ChargerConnected = true, RecoredTime = new DateTime(2026, 12, 13, 10, 0, 0) });
            var window = new Dictionary<string, object>
            {
                { "StartTime", new DateTime(2026, 12, 13, 9, 0, 0) },
                { "EndTime", new DateTime(2026, 12, 13, 11, 0, 0) }
            };

            Assert.Equal(50.0, new DeviceTimeOnAC("AC").Calculate(new List<JValue> { new JValue(1) }, window));
        }
    }
}
