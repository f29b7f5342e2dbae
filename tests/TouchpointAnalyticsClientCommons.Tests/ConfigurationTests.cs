using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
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
            // A value that is not a number reads as null through ReadInt rather than throwing.
            Assert.Null(config.ReadInt("sample.name"));

            // The override holds a long, yet ReadInt returns 9, so an override is converted to the
            // type asked for.
            var testOverride = new ConfigurationOverride { Configuration = "sample.count", Value = 9L };
            TestingProperties.Instance.ConfigurationOverrides.Add(testOverride);
            try
            {
                Assert.Equal(9, config.ReadInt("sample.count"));
            }
            finally
            {
                // Removed in finally because the testing properties are process-wide, and a
                // leftover override would change later tests.
                TestingProperties.Instance.ConfigurationOverrides.Remove(testOverride);
            }
            Assert.Equal(7, config.ReadInt("sample.count"));
        }

        [Fact]
        public void DownloadedConfigurationWithoutAValidSignatureIsRefusedAndTheCacheStays()
        {
            var download = new MemoryStream();
            using (var gzip = new GZipStream(download, CompressionMode.Compress))
            {
                // The JSON is followed by a CRLF and a trailing line in the place of the
                // signature, and that line must not verify.
                byte[] json = Encoding.UTF8.GetBytes("{ \"sample\": { \"name\": \"downloaded\" } }\r\nbm90IGEgc2lnbmF0dXJl");
                gzip.Write(json, 0, json.Length);
            }
            using (var server = new LocalHttpServer(request => new KeyValuePair<int, byte[]>(200, download.ToArray())))
            {
                // ReadString fills the {0} and {1} placeholders, and the override points the
                // download at the local server.
                var location = new ConfigurationOverride { Configuration = "general.configFileLocation", Value = server.Url + "ta-client{0}/{1}/config.json.gz" };
                TestingProperties.Instance.ConfigurationOverrides.Add(location);
                try
                {
                    // This returns true although the content is refused, so true means only that
                    // the download ran.
                    Assert.True(TaConfigurationFile.Instance.DownloadConfigFromCloud());
                }
                finally
                {
                    TestingProperties.Instance.ConfigurationOverrides.Remove(location);
                }
                Assert.NotEmpty(server.Requests);
            }
            Assert.True(TaConfigurationFile.Instance.FileAvailable);
            // The refused download leaves the cached value in place.
            Assert.Equal("cached", TaConfigurationFile.Instance.ReadString("sample.name"));
        }
    }
}
