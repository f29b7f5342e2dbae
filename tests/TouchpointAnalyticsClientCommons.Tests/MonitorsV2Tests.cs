using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    /// <summary>
    /// A caller's monitor: a fan sample aggregated into its data class, one reading per trigger.
    /// </summary>
    public class FanSample : Sample
    {
        [Average, Max, Min, Median]
        public int Rpm { get; set; }

        [PercTime]
        public bool Spinning { get; set; }
    }

    [DataClassKey("MonitorsV2Tests.Fan")]
    public class FanDataClass : MonitorDataClass
    {
        [JsonProperty("3")] public double AvgRpm { get; set; }
        [JsonProperty("4")] public int MaxRpm { get; set; }
        [JsonProperty("5")] public int MinRpm { get; set; }
        [JsonProperty("6")] public int MedianRpm { get; set; }
        [JsonProperty("7")] public double PercTimeSpinning { get; set; }
    }

    public class FanMonitor : PropertyAggregationMonitor<FanSample, FanDataClass>
    {
        /// <summary>
        /// There are five readings; a test that takes four never sees the last one. Once the queue
        /// is empty, CollectSample returns null.
        /// </summary>
        private readonly ConcurrentQueue<int> _readings = new ConcurrentQueue<int>(new[] { 1000, 6000, 0, 3000, 2000 });

        public override string Name => "FanMonitor";
        public override bool Open() => true;
        public override void Close() { }

        protected override FanSample CollectSample(TriggerEventData triggerEventData)
        {
            int rpm;
            return _readings.TryDequeue(out rpm) ? new FanSample { Rpm = rpm, Spinning = rpm > 0 } : null;
        }
    }

    public class MonitorsV2Tests
    {
        public MonitorsV2Tests()
        {
            Library.Start();
        }

        [Fact]
        public void TimeTriggerCollectsSamplesThatAggregateIntoTheDataClass()
        {
            IMonitor monitor = new FanMonitor();
            var samples = new BlockingCollection<Sample>();
            EventHandler<TriggerEventData> collect = (sender, data) => samples.TryAdd(monitor.CollectSample(data));
            // Fires every 50 ms, and Take blocks until four samples have arrived.
            var trigger = new TimeTrigger("00:00:00.05");
            trigger.Triggered += collect;
            List<Sample> taken = Enumerable.Range(0, 4).Select(i => samples.Take()).ToList();
            trigger.Triggered -= collect;

            var result = (FanDataClass)monitor.GetDataClass(taken, new TriggerEventData());

            // From 1000, 6000, 0 and 3000: the average is 10000 / 4 = 2500, the max 6000 and the
            // min 0. The median of 0, 1000, 3000, 6000 is (1000 + 3000) / 2 = 2000. Three of four
            // samples spin, giving 0.75.
            Assert.Equal(2500, result.AvgRpm);
            Assert.Equal(6000, result.MaxRpm);
            Assert.Equal(0, result.MinRpm);
            Assert.Equal(2000, result.MedianRpm);
            Assert.Equal(0.75, result.PercTimeSpinning);
        }

        [Fact]
        public void LoaderRefusesAnUnsignedPluginInItsFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "MonitorsV2Tests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // This assembly holds a loadable monitor (FanMonitor with a keyed data class) but
                // carries no signature.
                string plugin = typeof(FanMonitor).Assembly.Location;
                File.Copy(plugin, Path.Combine(folder, Path.GetFileName(plugin)));
                // Consent allows every provider, so only the missing signature can account for an
                // empty result.
                var loader = new FolderMonitorV2Loader(folder) { DeployerConsent = OwnerShipUtils.ConsentEnum.EnableAllProvider };

                Assert.Empty(loader.LoadClasses());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private class FolderMonitorV2Loader : MonitorV2Loader
        {
            private readonly string _folder;

            public FolderMonitorV2Loader(string folder)
            {
                _folder = folder;
            }

            /// <summary>
            /// Points the loader at the temporary folder instead of its usual search directory.
            /// </summary>
            protected override string SearchDirectory => _folder;
        }
    }
}
