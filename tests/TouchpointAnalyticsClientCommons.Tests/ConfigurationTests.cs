using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class ConfigurationTests
    {
        public ConfigurationTests()
        {
            Library.Start();
        }

        [Fact]
        public void TypedValuesComeFromTheCacheUnlessATestOverrideIsSet()
        {
            TaConfigurationFile config = TaConfigurationFile.Instance;
            Assert.True(config.ReadBool("sample.flag"));
            Assert.Equal(7, config.ReadInt("sample.count"));
            Assert.Equal(0.5f, config.ReadFloat("sample.ratio"));
            Assert.Equal("cached", config.ReadString("sample.name"));
            Assert.Equal(new List<string> { "a", "b" }, config.ReadList<string>("sample.list"));
            Assert.Null(config.ReadInt("sample.name"));

            var testOverride = new ConfigurationOverride { Configuration = "sample.count", Value = 9L };
            TestingProperties.Instance.ConfigurationOverrides.Add(testOverride);
            try
            {
                Assert.Equal(9, config.ReadInt("sample.count"));
            }
            finally
            {
                TestingProperties.Instance.ConfigurationOverrides.Remove(testOverride);
            }
            Assert.Equal(7, config.ReadInt("sample.count"));
        }
    }
}
