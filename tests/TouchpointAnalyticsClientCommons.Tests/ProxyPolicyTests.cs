using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums.DevicePolicyEnums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class ProxyPolicyTests
    {
        public ProxyPolicyTests()
        {
            Library.Start();
        }

        [Fact]
        public void DirectDownloadOutcomeIsSavedAndLoadsBack()
        {
            // Load must not find an output file left by another test or run, so each test starts
            // without one.
            File.Delete(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "TACProxyOutput.json"));
            using (var server = new LocalHttpServer(request => new KeyValuePair<int, string>(200, "hello")))
            {
                Assert.Equal("hello", HttpHandler.DownloadString(server.Url + "file", "ProxyPolicyTests", 1, 1000, 1000));
            }

            // Only Policy and Method are set here, yet the record loaded back is expected to carry
            // Missing and Success.
            new TACDevicePolicy { Policy = PolicyEnum.Proxy, Method = MethodEnum.Registry }.Save();

            TACDevicePolicy saved = new TACDevicePolicy().Load();
            Assert.NotNull(saved);
            Assert.Equal(OperationEnum.Missing, saved.Operation);
            Assert.Equal(ActionStatusEnum.Success, saved.ActionStatus);
        }

        [Fact]
        public void FirstRunThroughAWorkingProxyIsRecordedAsAdded()
        {
            File.Delete(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "TACProxyOutput.json"));
            using (var registry = new RegistrySeed())
            using (var origin = new LocalHttpServer(request => new KeyValuePair<int, string>(200, "hello")))
            using (var proxy = new LocalForwardingProxy())
            {
                // The proxy address goes under the GPO ProxyPath key as StaticProxy, matching the
                // ProxyStatic/GPO record saved below.
                registry.Set(TouchpointAnalyticsClientConstants.MellaDorPolicyRegistryPath + @"\IXVEVO Touchpoint Manager\GPO\ProxyPath", "StaticProxy", proxy.Url);
                // The host name is used instead of a loopback address because WebProxy sends
                // loopback requests past the proxy.
                Assert.Equal("hello", HttpHandler.DownloadString("http://" + Dns.GetHostName() + ":" + origin.Port + "/file", "ProxyPolicyTestsFirstRun", 1, 1000, 1000));
            }
            // Removes the entry named after the download's second argument, so the next run of
            // this test is again a first run.
            File.Delete(Path.Combine(TouchpointAnalyticsClientConstants.MRUFolderPath, "ProxyPolicyTestsFirstRun"));

            // A record kept from an earlier attempt that was not saved still carries its Operation.
            new TACDevicePolicy { Policy = PolicyEnum.ProxyStatic, Method = MethodEnum.GPO, Operation = OperationEnum.Missing }.Save();

            // The saved Missing is not what comes back: the first run through the proxy is
            // recorded as Added.
            Assert.Equal(OperationEnum.Added, new TACDevicePolicy().Load().Operation);
        }

        [Fact]
        public void PoliciesEqualButForOperationAppNameOrDatesHashAlike()
        {
            var first = new TACDevicePolicy { Policy = PolicyEnum.ProxyStatic, Operation = OperationEnum.Added };
            var second = new TACDevicePolicy { Policy = PolicyEnum.ProxyStatic, Operation = OperationEnum.Updated, AppName = "Other", PolicyExpDate = DateTime.Now };

            // Equality ignores Operation, AppName and PolicyExpDate; the set ending with one item
            // shows GetHashCode ignores them too.
            Assert.Equal(first, second);
            Assert.Single(new HashSet<TACDevicePolicy> { first, second });
        }
    }
}
