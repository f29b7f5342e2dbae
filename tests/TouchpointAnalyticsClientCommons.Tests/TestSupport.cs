using System;
using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Microsoft.Win32;
using Newtonsoft.Json;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using Xunit;
using PowerOptimizationAttr = TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils.PowerOptimizationUtils.PowerOptimizationAttr;

namespace TouchpointAnalyticsClientCommons.Tests
{
    /// <summary>
    /// What a caller of the library hands in: a detectable record, a provider reporting a list
    /// of them, and a collector that keeps what it is given.
    /// </summary>
    public class Device : DataClass, IDetectable
    {
        /// <summary>
        /// Lets Json.NET create a Device when records are read back.
        /// </summary>
        public Device()
        {
        }

        /// <summary>
        /// DateTime is stamped with the current time at construction.
        /// </summary>
        public Device(string name, string detected = "detected")
        {
            Name = name;
            Detected = detected;
            DateTime = DateTime.Now;
        }

        /// <summary>
        /// Serialized under the keys "3" and "4", not under the property names.
        /// </summary>
        [JsonProperty("3")]
        public string Name { get; set; }

        [JsonProperty("4")]
        public string Detected { get; set; }

        /// <summary>
        /// ID is the Name and is left out of JSON; two devices with the same name share an ID.
        /// </summary>
        [JsonIgnore]
        public string ID => Name;
    }

    public class DeviceProvider : Provider
    {
        public List<Device> Devices = new List<Device>();
        /// <summary>
        /// Each test sets Collect, to Merge, OnlyNew or its own body; if left null,
        /// CollectNewDataClasses throws.
        /// </summary>
        public Action<DeviceProvider, ProviderStateFile, IDataClassCollector> Collect;

        public override string Name => "DeviceProvider";
        public override Type DataClassType => typeof(Device);
        public override WindowsEventCodes DefaultErrorCode => WindowsEventCodes.ProviderAborted;

        public override void CollectNewDataClasses(ProviderStateFile providerStateFile, IDataClassCollector dataClassColector)
        {
            Collect(this, providerStateFile, dataClassColector);
        }

        /// <summary>
        /// Expose the base class's merge and only-new collection over Devices.
        /// </summary>
        public void Merge(ProviderStateFile state, IDataClassCollector collector) => MergeAndCollectDataclasses(Devices, state, collector);
        public void OnlyNew(ProviderStateFile state, IDataClassCollector collector) => CollectOnlyNewDataclasses(Devices, state, collector);
    }

    public class ListCollector : IDataClassCollector
    {
        public List<Device> Collected = new List<Device>();

        public void Collect<T>(Provider provider, T dataClass, bool canPublish = true) where T : DataClass
        {
            // Anything that is not a Device is stored as null; canPublish is not kept.
            Collected.Add(dataClass as Device);
        }
    }

    public static class Library
    {
        /// <summary>
        /// Static, so only the first Start in the process does the setup.
        /// </summary>
        private static bool _started;

        /// <summary>
        /// Does what the client does at start: the DPAPI entropy is set up once per process.
        /// </summary>
        /// <summary>
        /// The cached configuration as a previous run of the client leaves it; its download
        /// location points at a closed port on this machine.
        /// </summary>
        public const string ConfigJson = @"{
  ""general"": { ""configFileLocation"": ""http://127.0.0.1:9/ta-client{0}/{1}/config.json.gz"" },
  ""configUpdateIntervalMs"": 3600000,
  ""eventLogging"": { ""enable"": true },
  ""nonproviders"": { ""IXVEVO"": { ""TouchpointAnalyticsClient"": { ""Commons"": { ""Configuration"": { ""c"": ""HPTAClient"" } } } } },
  ""sample"": { ""flag"": true, ""count"": 7, ""ratio"": 0.5, ""name"": ""cached"", ""list"": [ ""a"", ""b"" ] }
}";

        /// <summary>
        /// Does what the client does at start: the DPAPI entropy is set up once per process, with
        /// the encrypted configuration cache in the data folder.
        /// </summary>
        public static void Start()
        {
            if (!_started)
            {
                // Runs before anything is encrypted, as the config and history files below are.
                CryptoUtils.InitEnigmaAlgorithm();
                var config = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "config.json"));
                config.Directory.Create();
                // Written encrypted, in the form a previous client run leaves it.
                File.WriteAllText(config.FullName, CryptoUtils.EncryptString(ConfigJson));
                // The power history is read once per process: it holds a resume of just now.
                StatisticsTests.WriteHistory(new PowerOptimizationAttr { PowerMode = PowerModes.Resume, RecoredTime = DateTime.Now });
                // Reads the history now, so the resume entry is taken before any test overwrites
                // the history file.
                Assert.NotNull(PowerOptimizationUtils.LastDeviceResumeAttribute);
                // Set only after every step succeeded; a failed Start runs again on the next call.
                _started = true;
            }
        }

        public static ProviderStateFile NewStateFile(string name)
        {
            // A fresh name per call so no earlier state file is picked up; Delete makes sure
            // nothing with that name is on disk.
            var state = new ProviderStateFile(name + Guid.NewGuid().ToString("N"));
            state.Delete();
            return state;
        }
    }
}
