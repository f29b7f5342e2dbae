using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    /// <summary>
    /// Each test gets its own store folder from a fresh GUID, and Dispose deletes it so no entries
    /// carry over between runs.
    /// </summary>
    public class HotPlugStoreTests : IDisposable
    {
        private readonly PnPMonitorHelper _store = new PnPMonitorHelper("HotPlugStoreTests" + Guid.NewGuid().ToString("N"));

        public HotPlugStoreTests()
        {
            Library.Start();
        }

        public void Dispose()
        {
            if (Directory.Exists(_store.BaseFolder))
            {
                Directory.Delete(_store.BaseFolder, true);
            }
        }

        [Fact]
        public void EntriesOfEveryDayReadBackAndAreClearedOnlyWhenDeleting()
        {
            // This past-day folder is written directly in the stored Base64 form. It checks that
            // GetEntries reads every day's folder, not only today's.
            string pastDay = Path.Combine(_store.BaseFolder, "20000101");
            Directory.CreateDirectory(pastDay);
            File.WriteAllText(Path.Combine(pastDay, "past.csv"), CryptoUtils.Base64Encode("usb-past"));
            Assert.True(_store.SaveEntry("usb-in"));
            Assert.True(_store.SaveEntry("usb-out"));

            var all = new[] { "usb-in", "usb-out", "usb-past" };
            // GetEntries(false) reads without clearing. The default call that follows therefore
            // still returns all three, then deletes them, past day included.
            Assert.Equal(all, _store.GetEntries(false).OrderBy(entry => entry));
            Assert.Equal(all, _store.GetEntries().OrderBy(entry => entry));
            Assert.False(Directory.Exists(pastDay));
            Assert.Empty(_store.GetEntries());

            Assert.True(_store.SaveEntry("usb-again"));
            Assert.Equal(new[] { "usb-again" }, _store.GetEntries());
        }

        [Fact]
        public void BaselineLoadsBackAndIsStoredEncrypted()
        {
            Assert.Empty(_store.GetBaseLine<string>());

            _store.SaveBaseLine(new List<string> { @"USB\VID_0001&PID_0002", @"USB\VID_0003&PID_0004" });

            Assert.Equal(new[] { @"USB\VID_0001&PID_0002", @"USB\VID_0003&PID_0004" }, _store.GetBaseLine<string>());
            // The raw file must not hold a device id in plain text.
            Assert.DoesNotContain("VID_0001", File.ReadAllText(Path.Combine(_store.BaseFolder, "snapshot.json")));
        }
    }
}
