using System;
using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Newtonsoft.Json;

namespace ProviderExample
{
    /// <summary>
    /// A caller's record: a USB device seen on the machine.
    /// </summary>
    [DataClassKey("99.1")]
    public class UsbDevice : DataClass, IDetectable
    {
        [JsonProperty("3")]
        public string DeviceId { get; set; }

        [JsonProperty("4")]
        public string Detected { get; set; }

        /// <summary>
        /// Kept out of the JSON so it does not enter the compared content; it only mirrors
        /// DeviceId.
        /// </summary>
        [JsonIgnore]
        public string ID => DeviceId;
    }

    /// <summary>
    /// A caller's provider: reports the devices it is given and lets the library merge them
    /// with its state file.
    /// </summary>
    public class UsbProvider : Provider
    {
        public List<UsbDevice> Devices = new List<UsbDevice>();

        public override string Name => "UsbProvider";
        public override Type DataClassType => typeof(UsbDevice);
        public override WindowsEventCodes DefaultErrorCode => WindowsEventCodes.ProviderAborted;

        public override void CollectNewDataClasses(ProviderStateFile providerStateFile, IDataClassCollector dataClassColector)
        {
            MergeAndCollectDataclasses(Devices, providerStateFile, dataClassColector);
        }
    }

    public class PrintingCollector : IDataClassCollector
    {
        public void Collect<T>(Provider provider, T dataClass, bool canPublish = true) where T : DataClass
        {
            // Only UsbDevice records carry these fields; any other record type prints empty
            // values.
            var device = dataClass as UsbDevice;
            Console.WriteLine($"  collected by {provider.Name}: {device?.DeviceId} ({device?.Detected})");
        }
    }

    public static class Program
    {
        public static void Main()
        {
            // Called before the EncryptString use below.
            CryptoUtils.InitEnigmaAlgorithm();

            // The cached configuration, as a previous run of the client leaves it.
            var config = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "config.json"));
            // Seeded on a first run only; an existing cached file is left as it is, even if the
            // copy beside the executable changed.
            if (!config.Exists)
            {
                // Create does nothing when the folder already exists.
                config.Directory.Create();
                // The file beside the executable is read as text and stored encrypted.
                File.WriteAllText(config.FullName, CryptoUtils.EncryptString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"))));
            }

            var provider = new UsbProvider();
            // One state object serves both runs, so the second run is merged against what the
            // first left.
            var state = new ProviderStateFile(provider.GetType().FullName);
            var collector = new PrintingCollector();

            Console.WriteLine("Run 1: devices USB-A, USB-B");
            provider.Devices = Devices("USB-A", "USB-B");
            provider.CollectNewDataClasses(state, collector);

            // USB-B is in both runs, USB-C is new and USB-A is gone.
            Console.WriteLine("Run 2: devices USB-B, USB-C");
            provider.Devices = Devices("USB-B", "USB-C");
            provider.CollectNewDataClasses(state, collector);
        }

        private static List<UsbDevice> Devices(params string[] ids)
        {
            var devices = new List<UsbDevice>();
            foreach (string id in ids)
            {
                // Every device has the same Detected text, so records differ only by DeviceId;
                // DateTime.Now stays out of equality.
                devices.Add(new UsbDevice { DeviceId = id, Detected = "detected", DateTime = DateTime.Now });
            }
            return devices;
        }
    }
}
