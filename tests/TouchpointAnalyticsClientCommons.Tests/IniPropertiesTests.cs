using System.IO;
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
            IniParser.RefreshCache();

            Assert.Contains("AccountName=Acme", File.ReadAllText(path));
            ini = IniParser.ForFile(path);
            Assert.Equal("Acme", ini.GetStringSetting("General", "AccountName"));
            Assert.True(ini.GetBoolSetting("General", "OptIn", false));
            Assert.Equal(5, ini.GetIntSetting("General", "Missing", 5));
            File.Delete(path);
        }
    }
}
