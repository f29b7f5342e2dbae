using System;
using System.IO;
using System.Linq;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class IniPropertiesTests
    {
        [Fact]
        public void WrittenValueIsOnDiskAndReadsBackAfterTheCacheIsDropped()
        {
            Library.Start();
            string path = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "IniPropertiesTests.ini");
            File.Delete(path);
            IniParser ini = IniParser.ForFile(path);

            ini.AddSetting("General", "AccountName", "Acme");
            ini.AddSetting("General", "OptIn", true);
            // Drops the cached parsers, so the next ForFile reads from disk rather than from
            // memory.
            IniParser.RefreshCache();

            Assert.Contains("AccountName=Acme", File.ReadAllText(path));
            ini = IniParser.ForFile(path);
            Assert.Equal("Acme", ini.GetStringSetting("General", "AccountName"));
            Assert.True(ini.GetBoolSetting("General", "OptIn", false));
            // A missing key yields the supplied default, 5 here.
            Assert.Equal(5, ini.GetIntSetting("General", "Missing", 5));
            File.Delete(path);
        }

        [Fact]
        public void SettingsAddedWhileAnotherThreadReadsAreAllKept()
        {
            Library.Start();
            string path = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "IniPropertiesTestsThreads.ini");
            File.Delete(path);
            IniParser ini = IniParser.ForFile(path);
            bool done = false;
            Exception readError = null;
            // Reads loop on another thread while the main thread adds keys. An exception there
            // would not fail the test by itself, so it is kept in readError.
            var reader = new Thread(() =>
            {
                try
                {
                    // Volatile makes this loop see the flag set on the main thread.
                    while (!Volatile.Read(ref done))
                        ini.GetStringSetting("General", "Key0");
                }
                catch (Exception e)
                {
                    readError = e;
                }
            });

            reader.Start();
            for (int i = 0; i < 100; i++)
                ini.AddSetting("General", "Key" + i, i);
            Volatile.Write(ref done, true);
            reader.Join();
            IniParser.RefreshCache();

            Assert.Null(readError);
            ini = IniParser.ForFile(path);
            // All 100 keys must survive the concurrent reads, each holding its own index.
            Assert.All(Enumerable.Range(0, 100), i => Assert.Equal(i, ini.GetIntSetting("General", "Key" + i)));
            File.Delete(path);
        }
    }
}
