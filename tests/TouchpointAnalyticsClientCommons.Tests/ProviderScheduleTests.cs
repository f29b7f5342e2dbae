using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    [DataClassKey("ProviderScheduleTestsRecord")]
    public class ScheduledRecord : DataClass
    {
    }

    public class ScheduledProvider : Provider
    {
        public override string Name => "ProviderScheduleTestsProvider";
        public override Type DataClassType => typeof(ScheduledRecord);
        public override WindowsEventCodes DefaultErrorCode => WindowsEventCodes.ProviderAborted;

        public override void CollectNewDataClasses(ProviderStateFile providerStateFile, IDataClassCollector dataClassColector)
        {
            CollectDataClasses(new List<ScheduledRecord> { new ScheduledRecord(), new ScheduledRecord() }, dataClassColector);
        }
    }

    public class ProviderScheduleTests : IDisposable
    {
        private readonly string _executions = Path.Combine(Path.GetTempPath(), "ProviderScheduleTests-" + Guid.NewGuid().ToString("N") + ".json");
        private readonly ScheduledProvider _provider;
        /// <summary>
        /// TestMode and the filtering day are process-wide settings, so their values are saved here
        /// and restored in Dispose. Each test also uses its own executions file.
        /// </summary>
        private readonly bool _testMode = TestingProperties.Instance.TestMode;
        private readonly DateTime? _filteringDay = TestingProperties.Instance.OverrideFilteringDay;

        public ProviderScheduleTests()
        {
            Library.Start();
            _provider = new ScheduledProvider();
            TestingProperties.Instance.TestMode = true;
        }

        /// <summary>
        /// Makes day the current day for the schedule check.
        /// </summary>
        private bool DueOn(LastExecutionUtils schedule, DateTime day, string frequency)
        {
            TestingProperties.Instance.OverrideFilteringDay = day;
            return schedule.ShouldExecute(_provider.Name, frequency);
        }

        [Fact]
        public void ADailyProviderRunsOncePerDayAndItsRunIsRemembered()
        {
            var schedule = new LastExecutionUtils(_executions, () => DateTime.Now);
            Assert.True(DueOn(schedule, DateTime.Today, "1d"));
            Assert.True(schedule.ShouldRefresh(_provider.Name, "1d"));

            _provider.CollectNewDataClasses(null, new ListCollector());
            // Two records are collected and one is reported uploaded, so ProvidersResult later
            // shows c=2 and u=1.
            _provider.UploadedProviderInfo(1);
            schedule.FinishedProviderRun(_provider);
            schedule.FinishedProviderRefresh(_provider);
            // Saving to the file lets a second LastExecutionUtils, as after a restart, see this
            // run.
            schedule.SaveExecutedProviders();

            Assert.False(DueOn(schedule, DateTime.Today, "1d"));
            Assert.False(schedule.ShouldRefresh(_provider.Name, "1d"));
            var nextStart = new LastExecutionUtils(_executions, () => DateTime.Now);
            Assert.False(DueOn(nextStart, DateTime.Today, "1d"));
            // A daily provider is due again on the next calendar day.
            Assert.True(DueOn(nextStart, DateTime.Today.AddDays(1), "1d"));

            string info = ProviderLogInfoUtils.ProvidersResultInfo();
            Assert.StartsWith("[ProvidersResult]:", info);
            // Last picks this record type's most recent entry, since other runs may have added
            // one.
            JToken result = JObject.Parse(info.Substring("[ProvidersResult]:".Length))["result"].Last(r => (string)r["p"] == "ProviderScheduleTestsRecord");
            Assert.Equal(2, (int)result["c"]);
            Assert.Equal(1, (int)result["u"]);
        }

        [Fact]
        public void FrequenciesCountWholeDaysWeeksAndThirtyDayMonths()
        {
            var schedule = new LastExecutionUtils(_executions, () => DateTime.Now);
            // The run is at 23:00 but counts for its whole day, with no credit for the hour. So 14
            // days later is due for "2w" and 30 days later for "1m".
            schedule.FinishedProviderRun(_provider, new DateTime(2024, 1, 1, 23, 0, 0));
            var runDay = new DateTime(2024, 1, 1);

            Assert.False(DueOn(schedule, runDay.AddDays(13), "2w"));
            Assert.True(DueOn(schedule, runDay.AddDays(14), "2w"));
            Assert.False(DueOn(schedule, runDay.AddDays(29), "1m"));
            Assert.True(DueOn(schedule, runDay.AddDays(30), "1m"));
            // "-", "0d" and an upper-case unit never make the provider due, even 400 days on.
            Assert.False(DueOn(schedule, runDay.AddDays(400), "-"));
            Assert.False(DueOn(schedule, runDay.AddDays(400), "0d"));
            Assert.False(DueOn(schedule, runDay.AddDays(400), "1D"));
        }

        public void Dispose()
        {
            TestingProperties.Instance.TestMode = _testMode;
            TestingProperties.Instance.OverrideFilteringDay = _filteringDay;
            File.Delete(_executions);
        }
    }
}
