using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class ProviderCollectionTests
    {
        public ProviderCollectionTests()
        {
            Library.Start();
        }

        /// <summary>
        /// Replaces the provider's devices with the given names and runs one collection against the
        /// shared state file. Returns "Name:detected" or "Name:missing" for each collected record.
        /// </summary>
        private static List<string> Run(DeviceProvider provider, ProviderStateFile state, params string[] names)
        {
            provider.Devices = names.Select(n => new Device(n)).ToList();
            var collector = new ListCollector();
            provider.CollectNewDataClasses(state, collector);
            return collector.Collected.Select(d => d.Name + ":" + d.Detected).ToList();
        }

        [Fact]
        public void MergeCollectsNewEntriesAndReportsRemovedOnesAsMissing()
        {
            var state = Library.NewStateFile("merge");
            var provider = new DeviceProvider { Collect = (p, s, c) => p.Merge(s, c) };

            Assert.Equal(new[] { "A:detected", "B:detected" }, Run(provider, state, "A", "B"));
            // B is unchanged and not reported, C is new, and A has gone and is reported missing
            // after the new entries.
            Assert.Equal(new[] { "C:detected", "A:missing" }, Run(provider, state, "B", "C"));
            // The same set as last time leaves nothing to report.
            Assert.Empty(Run(provider, state, "B", "C"));
            state.Delete();
        }

        [Fact]
        public void OnlyNewEntriesAreCollectedAcrossRuns()
        {
            var state = Library.NewStateFile("onlynew");
            var provider = new DeviceProvider { Collect = (p, s, c) => p.OnlyNew(s, c) };

            Assert.Equal(new[] { "A:detected", "B:detected" }, Run(provider, state, "A", "B"));
            // OnlyNew never reports removals; here only C is new.
            Assert.Equal(new[] { "C:detected" }, Run(provider, state, "A", "B", "C"));
            Assert.Empty(Run(provider, state, "A", "B", "C"));
            state.Delete();
        }

        [Fact]
        public void StateFileReadsWhatAnotherInstanceWroteOrDeletedSinceItsLastRead()
        {
            string name = "reread" + Guid.NewGuid().ToString("N");
            var state = new ProviderStateFile(name);

            Assert.Null(state.ReadFile());
            // Separate instances with the same name share one file, so state must re-read it
            // rather than reuse what it saw before.
            new ProviderStateFile(name).WriteToFile("[]");
            Assert.Equal("[]", state.ReadFile());
            new ProviderStateFile(name).Delete();
            Assert.Null(state.ReadFile());
        }
    }
}
