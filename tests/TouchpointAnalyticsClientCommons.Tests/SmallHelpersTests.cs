using System;
using System.Net;
using System.Threading.Tasks;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class SmallHelpersTests
    {
        private sealed class InstanceMutex : NameMutexHelper
        {
            public InstanceMutex(string name) : base(name)
            {
            }

            public override string CallerName => "SmallHelpersTests";
        }

        [Fact]
        public void TryLockSkipsWhileAnotherThreadHoldsTheLock()
        {
            var gate = new object();
            Func<bool> tryFromOtherThread = () => Task.Run(() =>
            {
                using (var attempt = new TryLock(gate))
                {
                    return attempt.HasLock;
                }
            }).Result;

            using (var held = new TryLock(gate))
            {
                Assert.True(held.HasLock);
                Assert.False(tryFromOtherThread());
            }
            Assert.True(tryFromOtherThread());
        }

        [Fact]
        public void NamedMutexIsFoundWhileAnInstanceHoldsIt()
        {
            string name = "SmallHelpersTests" + Guid.NewGuid().ToString("N");
            using (var first = new InstanceMutex(name))
            using (var second = new InstanceMutex(name))
            {
                Assert.False(first.GetInstanceMutexOpenExisting());
                Assert.True(second.GetInstanceMutexOpenExisting());
            }
            using (var later = new InstanceMutex(name))
            {
                Assert.False(later.GetInstanceMutexOpenExisting());
            }
        }

        [Fact]
        public void DefaultWebProxyIsSwappedOnlyInsideTheScope()
        {
            IWebProxy before = WebRequest.DefaultWebProxy;
            var proxy = new WebProxy("http://127.0.0.1:9") { BypassProxyOnLocal = true };

            using (new SetDefaultWebProxy(proxy))
            {
                Assert.Same(proxy, WebRequest.DefaultWebProxy);
                Assert.Same(proxy, WebRequest.Create("http://127.0.0.1:9/file").Proxy);
                Assert.False(proxy.BypassProxyOnLocal);
            }

            Assert.Same(before, WebRequest.DefaultWebProxy);
        }
    }
}
