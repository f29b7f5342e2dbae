using System;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class ThrottleTests : IDisposable
    {
        private readonly DirectoryInfo _samples = new DirectoryInfo(Path.Combine(TouchpointAnalyticsClientConstants.ProviderDataFolderPath, "SystemStateMonitor", "ThrottleTests"));
        /// <summary>
        /// Busy means above 50% CPU; at most two postponements, 30 minutes each.
        /// </summary>
        private readonly ConfigurationOverride _throttle = new ConfigurationOverride
        {
            Configuration = "ProviderThrottle.taService",
            Value = JObject.Parse("{ enable: true, retryCount: 1, maxCpuThresholdPer: 50, delayInSec: 0, rescheduleCoreAttempt: 2, rescheduleCoreTimeInMin: 30 }")
        };

        public ThrottleTests()
        {
            Library.Start();
            // Added per test so handlers built here read this throttle section; Dispose removes it
            // so it does not leak into other tests.
            TestingProperties.Instance.ConfigurationOverrides.Add(_throttle);
        }

        public void Dispose()
        {
            TestingProperties.Instance.ConfigurationOverrides.Remove(_throttle);
            _samples.Delete(true);
        }

        private void WriteSamples(params int[] cpu)
        {
            _samples.Create();
            // Memory is held at 40 so the cases differ only in CPU.
            File.WriteAllText(Path.Combine(_samples.FullName, "samples.csv"), "cpu,memory\r\n" + string.Concat(cpu.Select(c => c + ",40\r\n")));
        }

        [Fact]
        public void BusySamplesPostponeByTheConfiguredMinutesUntilTheAttemptLimit()
        {
            WriteSamples(90, 80, 95);
            var handler = new ThrottleServiceHandler();
            var time = new DateTime(2026, 12, 13, 8, 0, 0);

            // (90 + 80 + 95) / 3 = 88.333…, compared to two decimals and above the 50 threshold.
            Assert.Equal(88.33, handler.ReadCPUUsage());
            Assert.True(handler.ScheduleNextTimeRequired(ref time, 10, false));
            Assert.True(handler.ScheduleNextTimeRequired(ref time, 10, true));
            // Two postponements of 30 minutes each take 8:00 to 9:00.
            Assert.Equal(new DateTime(2026, 12, 13, 9, 0, 0), time);
            // The attempt limit of 2 is used up, so a further busy check leaves the time
            // unchanged.
            Assert.False(handler.ScheduleNextTimeRequired(ref time, 10, false));
            Assert.Equal(new DateTime(2026, 12, 13, 9, 0, 0), time);
        }

        [Fact]
        public void IdleSamplesDoNotPostpone()
        {
            WriteSamples(10, 20);
            var time = new DateTime(2026, 12, 13, 8, 0, 0);

            // (10 + 20) / 2 = 15, under the 50 threshold, so the time stays unchanged.
            Assert.False(new ThrottleServiceHandler().ScheduleNextTimeRequired(ref time, 10, false));
            Assert.Equal(new DateTime(2026, 12, 13, 8, 0, 0), time);
        }
    }
}
