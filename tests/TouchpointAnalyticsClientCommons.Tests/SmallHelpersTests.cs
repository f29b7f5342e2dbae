using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class SmallHelpersTests
    {
        /// <summary>
        /// NameMutexHelper asks for a CallerName; this one gives it a fixed value for the tests.
        /// </summary>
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
            // Run on a pool thread and waited on with Result, so the attempt comes from a thread
            // other than the one holding gate.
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
            // Succeeds once the scope has ended, so disposing the TryLock released gate.
            Assert.True(tryFromOtherThread());
        }

        [Fact]
        public void NamedMutexIsFoundWhileAnInstanceHoldsIt()
        {
            // A fresh name each run so no other process or earlier run holds the mutex.
            string name = "SmallHelpersTests" + Guid.NewGuid().ToString("N");
            using (var first = new InstanceMutex(name))
            using (var second = new InstanceMutex(name))
            {
                // The first instance finds no other holder; the second finds the first.
                Assert.False(first.GetInstanceMutexOpenExisting());
                Assert.True(second.GetInstanceMutexOpenExisting());
            }
            using (var later = new InstanceMutex(name))
            {
                // After both are disposed the name is free again.
                Assert.False(later.GetInstanceMutexOpenExisting());
            }
        }

        [Fact]
        public void RunningAppsMutexIsTakenAgainAfterAWaitThatTimedOut()
        {
            // Must match the name the constants use for the running-apps mutex, since this test
            // holds and probes that mutex directly.
            const string name = "RUNNINGAPPS13550CB6159945DC93E8B80BA630E9E5";
            // Another holder keeps the mutex past the 15 s wait, then lets it go.
            var held = new ManualResetEventSlim();
            var done = new ManualResetEventSlim();
            // The holder thread owns the mutex from creation; only the owning thread may release a
            // Mutex, so it releases it itself.
            var holder = new Thread(() =>
            {
                using (var mutex = new Mutex(true, name))
                {
                    held.Set();
                    done.Wait();
                    // Released before the thread ends so the mutex is not left abandoned for the
                    // next waiter.
                    mutex.ReleaseMutex();
                }
            });
            holder.Start();
            held.Wait();
            // Blocks until its wait runs out, since the holder still owns the mutex.
            TouchpointAnalyticsClientConstants.GetWindowsRunningAppsFileIOMutex();
            done.Set();
            holder.Join();
            // Release after a wait that timed out must not throw and must leave the next Get able
            // to take the mutex.
            TouchpointAnalyticsClientConstants.ReleaseWindowsRunningAppsFileIOMutex();

            TouchpointAnalyticsClientConstants.GetWindowsRunningAppsFileIOMutex();
            try
            {
                bool free = true;
                // Probed from another thread because the owner's own WaitOne would succeed again.
                var other = new Thread(() =>
                {
                    using (var mutex = Mutex.OpenExisting(name))
                    {
                        // Zero timeout: reports at once whether the mutex is free.
                        free = mutex.WaitOne(0);
                        if (free)
                        {
                            mutex.ReleaseMutex();
                        }
                    }
                });
                other.Start();
                other.Join();
                Assert.False(free);
            }
            finally
            {
                TouchpointAnalyticsClientConstants.ReleaseWindowsRunningAppsFileIOMutex();
            }
        }

        [Fact]
        public void DefaultWebProxyIsSwappedOnlyInsideTheScope()
        {
            IWebProxy before = WebRequest.DefaultWebProxy;
            // Port 9 on loopback; nothing here sends a request. BypassProxyOnLocal starts true so
            // the test can see the scope turn it off.
            var proxy = new WebProxy("http://127.0.0.1:9") { BypassProxyOnLocal = true };

            using (new SetDefaultWebProxy(proxy))
            {
                Assert.Same(proxy, WebRequest.DefaultWebProxy);
                // A request created inside the scope picks up the swapped proxy.
                Assert.Same(proxy, WebRequest.Create("http://127.0.0.1:9/file").Proxy);
                Assert.False(proxy.BypassProxyOnLocal);
            }

            Assert.Same(before, WebRequest.DefaultWebProxy);
        }
    }
}
