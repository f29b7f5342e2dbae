using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class DeviceSerialTests : IDisposable
    {
        private readonly RegistrySeed _seed = new RegistrySeed();

        public DeviceSerialTests()
        {
            Library.Start();
            // The static cache would otherwise hand a serial found by an earlier test to this one.
            ForgetSerial();
        }

        public void Dispose()
        {
            // The seed goes first, then the cache is cleared again, so the next test cannot reuse
            // a value read from the seed.
            _seed.Dispose();
            ForgetSerial();
        }

        /// <summary>
        /// The serial is kept for the process once found; each test starts from none.
        /// </summary>
        private static void ForgetSerial()
        {
            // GetField returns null if this private field is renamed, and SetValue then throws,
            // failing every test in the class.
            typeof(SystemInfoUtils).GetField("deviceSerialNumber", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        [Fact]
        public void SerialNumberIsTheRegistryIdentity()
        {
            _seed.Set(TouchpointAnalyticsClientConstants.VelvitoCalmelixPolicyRegPath64 + @"\IXVEVO Touchpoint Manager",
                TouchpointAnalyticsClientConstants.ALTERNATE_SERIAL_IDENTITY, "DeviceSerialTests-SN");

            Assert.Equal("DeviceSerialTests-SN", SystemInfoUtils.DeviceSerialNumber);
        }

        [Fact]
        public void SmbiosSerialIsReadFromTheSystemStructure()
        {
            var table = new List<byte> { 1, 8, 1, 0, 1, 2, 0, 3 };
            // The serial is stored with spaces on both sides and the expected value has none, so
            // the lookup trims.
            table.AddRange(Encoding.ASCII.GetBytes("Maker\0Model\0 DeviceSerialTests-SN \0\0"));
            table.AddRange(new byte[] { 127, 4, 2, 0, 0, 0 });
            var raw = new List<byte> { 0, 2, 8, 0 };
            // The length prefix counts only the table bytes, not the header before it.
            raw.AddRange(BitConverter.GetBytes((uint)table.Count));
            raw.AddRange(table);

            Assert.Equal("DeviceSerialTests-SN", new SMBIOSdata(raw.ToArray()).GetSMBIOSPropertyInfo(1, 7));
        }
    }
}
