using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.CriticalEvent;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using log4net;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests.EventLoggingPlain
{
    /// <summary>
    /// Empty on purpose: each reporter lives in its own namespace so each test gets a nonproviders
    /// filter of its own.
    /// </summary>
    public class PlainReporter
    {
    }
}

namespace TouchpointAnalyticsClientCommons.Tests.EventLoggingFiltered
{
    public class FilteredReporter
    {
    }
}

namespace TouchpointAnalyticsClientCommons.Tests.EventLoggingLate
{
    public class LateReporter
    {
    }
}

namespace TouchpointAnalyticsClientCommons.Tests
{
    /// <summary>
    /// A caller's provider that reports through the protected event methods of its base.
    /// </summary>
    public class ReportingProvider : Provider
    {
        private readonly string _name;

        public ReportingProvider(string name)
        {
            _name = name;
        }

        public override string Name => _name;
        public override Type DataClassType => typeof(Device);
        public override WindowsEventCodes DefaultErrorCode => WindowsEventCodes.ProviderAborted;

        public override void CollectNewDataClasses(ProviderStateFile providerStateFile, IDataClassCollector dataClassColector)
        {
        }

        public void Report(string message) => LogWindowsEventError(message, WindowsEventCodes.Casl);
    }

    /// <summary>
    /// A wrapper reads the nonproviders.&lt;namespace&gt; filter of its type when it is constructed,
    /// and the first filter found for a namespace is kept for the process, so each test has a
    /// namespace of its own.
    /// </summary>
    public class EventLoggingTests : IDisposable
    {
        /// <summary>
        /// The event log outlives the test run, so a unique text is the only way to pick out this
        /// test's entries.
        /// </summary>
        private readonly string _text = "EventLoggingTests " + Guid.NewGuid().ToString("N");
        private readonly List<ConfigurationOverride> _overrides = new List<ConfigurationOverride>();

        public EventLoggingTests()
        {
            Library.Start();
        }

        private void Configure(string key, string json)
        {
            var configuration = new ConfigurationOverride { Configuration = key, Value = JObject.Parse(json) };
            // Both lists hold the same instances, so Dispose removes exactly what this test added.
            _overrides.Add(configuration);
            TestingProperties.Instance.ConfigurationOverrides.Add(configuration);
        }

        private List<EventLogEntry> Written()
        {
            // Reads the whole log and keeps only entries carrying this instance's text.
            return new EventLog(EventLogUtils.HPAnalyticsLogName).Entries.Cast<EventLogEntry>().Where(e => e.Message.Contains(_text)).ToList();
        }

        [Fact]
        public void AWrapperWritesTheEntryWithItsCodeAndSource()
        {
            Configure("nonproviders.TouchpointAnalyticsClientCommons.Tests.EventLoggingPlain", @"{ ""c"": ""HPTAClient"" }");
            IEventLog log = EventLogManager.GetEventLogWrapper(typeof(EventLoggingPlain.PlainReporter));

            log.LogWindowsEventError(_text, WindowsEventCodes.Casl);

            EventLogEntry entry = Assert.Single(Written());
            // Messages are prefixed with the short type name and the severity number: 1 for an
            // error, 2 for a warning.
            Assert.Equal("[PlainReporter].[1] " + _text, entry.Message);
            Assert.Equal((int)WindowsEventCodes.Casl, entry.InstanceId);
            Assert.Equal("HPTAClient", entry.Source);
        }

        [Fact]
        public void SeverityAndCodeFiltersDropWhatTheyDoNotList()
        {
            // Errors and warnings; code bits 3 and 4 from 0, i.e. Casl and RegistryRead.
            Configure("nonproviders.TouchpointAnalyticsClientCommons.Tests.EventLoggingFiltered", @"{ ""c"": ""HPTAClient"", ""s"": ""1,2"", ""e"": ""24|0"" }");
            IEventLog log = EventLogManager.GetEventLogWrapper(typeof(EventLoggingFiltered.FilteredReporter));

            log.LogWindowsEventWarning(_text + " warning", WindowsEventCodes.RegistryRead);
            log.LogWindowsEventInformation(_text + " information", WindowsEventCodes.RegistryRead);
            // GetSMART is not among the listed codes, so this error is dropped even though errors
            // pass the severity filter.
            log.LogWindowsEventError(_text + " other code", WindowsEventCodes.GetSMART);

            // Information is not in "1,2", so only the warning survives.
            Assert.Equal(new[] { "[FilteredReporter].[2] " + _text + " warning" }, Written().Select(e => e.Message));
        }

        [Fact]
        public void EachProviderLogsWithItsOwnConfigUntilItsOwnWrapperIsDisposed()
        {
            // The second provider writes warnings only, so the first one's errors must not meet its config.
            Configure("providers.EventLoggingFirst", @"{ ""eChannel"": ""HPTAClient"" }");
            Configure("providers.EventLoggingSecond", @"{ ""eChannel"": ""HPTAClient"", ""eSeverity"": ""2"" }");
            var first = new ReportingProvider("EventLoggingFirst");
            using (IEventLog firstLog = EventLogManager.GetEventLogWrapper(first))
            {
                IEventLog secondLog = EventLogManager.GetEventLogWrapper(new ReportingProvider("EventLoggingSecond"));
                // A report through the provider's protected base method uses the same wrapper as
                // firstLog.
                first.Report(_text + " 1");
                firstLog.LogWindowsEventError(_text + " 2", WindowsEventCodes.Casl);
                // Disposing the second wrapper must not take the first provider's config with it.
                secondLog.Dispose();
                first.Report(_text + " 3");
            }
            // After its own wrapper is disposed, the first provider writes nothing, so entry 4 is
            // absent.
            first.Report(_text + " 4");

            Assert.Equal(new[] { 1, 2, 3 }.Select(n => "[EventLoggingFirst].[1] " + _text + " " + n), Written().Select(e => e.Message));
        }

        [Fact]
        public void ATypeWrapperMadeWhileAProviderWrapperLivesReadsItsOwnNamespace()
        {
            Configure("providers.EventLoggingFirst", @"{ ""eChannel"": ""HPTAClient"" }");
            Configure("nonproviders.TouchpointAnalyticsClientCommons.Tests.EventLoggingLate", @"{ ""c"": ""HPTAClient"", ""s"": ""2"" }");
            using (EventLogManager.GetEventLogWrapper(new ReportingProvider("EventLoggingFirst")))
            {
                // Its "s": "2" allows warnings only, so the error below is dropped unless the live
                // provider config is used instead.
                IEventLog log = EventLogManager.GetEventLogWrapper(typeof(EventLoggingLate.LateReporter));
                log.LogWindowsEventWarning(_text, WindowsEventCodes.Casl);
                log.LogWindowsEventError(_text, WindowsEventCodes.Casl);
            }

            Assert.Equal(new[] { "[LateReporter].[2] " + _text }, Written().Select(e => e.Message));
        }

        [Fact]
        public void CriticalEventsQueuedByTheAppenderAreCommittedToTheDiagnosticSource()
        {
            Configure("providers.WindowsEvents.diag.taDiag", @"{ ""sourceName"": ""HPTADiag"", ""maxThreshold"": 10, ""refreshHr"": 1, ""enable"": true }");
            var appender = new TACriticalEventHelper();
            var repository = (Hierarchy)LogManager.GetRepository(typeof(TACriticalEventHelper).Assembly);
            // Saved and restored in finally so other tests find the log4net repository as it was.
            bool configured = repository.Configured;
            var logger = (Logger)repository.GetLogger("EventLoggingTests.CriticalReporter");
            logger.AddAppender(appender);
            repository.Configured = true;
            try
            {
                LogManager.GetLogger(typeof(TACriticalEventHelper).Assembly, "EventLoggingTests.CriticalReporter").Error(_text);
                // The appender only queues; nothing reaches the event log before CommitEvents.
                Assert.Empty(Written());

                appender.CommitEvents();

                EventLogEntry entry = Assert.Single(Written());
                // The prefix uses the last segment of the logger name.
                Assert.StartsWith("[CriticalReporter].[1] ", entry.Message);
                Assert.Equal("HPTADiag", entry.Source);
                // The code is DiskLogical whatever the logged text, and the source is the one
                // named by sourceName.
                Assert.Equal((int)WindowsEventCodes.DiskLogical, entry.InstanceId);
            }
            finally
            {
                logger.RemoveAppender(appender);
                repository.Configured = configured;
            }
        }

        [Fact]
        public void AnotherSourceIsRegisteredUnderTheLogThatExists()
        {
            // A fresh name guarantees the source does not exist yet, so its registration is what
            // the test observes.
            string source = "EventLoggingTests" + Guid.NewGuid().ToString("N");
            try
            {
                // With no provider nothing is written, so only the library registers the source.
                EventLogUtils.WriteEntryInEvents(_text, EventLogEntryType.Information, WindowsEventCodes.Casl, null, EventLogEntryType.Information, source);

                Assert.True(EventLog.Exists(EventLogUtils.HPAnalyticsLogName));
                Assert.True(EventLog.SourceExists(source));
                Assert.Equal(EventLogUtils.HPAnalyticsLogName, EventLog.LogNameFromSourceName(source, "."));
            }
            finally
            {
                if (EventLog.SourceExists(source))
                    EventLog.DeleteEventSource(source);
            }
        }

        public void Dispose()
        {
            // Overrides are process-wide and would otherwise leak into other test classes.
            _overrides.ForEach(o => TestingProperties.Instance.ConfigurationOverrides.Remove(o));
        }
    }
}
