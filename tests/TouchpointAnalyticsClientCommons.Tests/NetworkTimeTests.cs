using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    /// <summary>
    /// NtpClient asks port 123. chronyd serves it on 127.0.0.1 unless something already does, and
    /// 127.0.0.2 is a loopback address where nothing answers. The HTTPS fallback goes to a proxy on
    /// a closed local port, so it never leaves the machine.
    /// </summary>
    public class NetworkTimeTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "NetworkTimeTests-" + Guid.NewGuid().ToString("N"));
        private readonly string _ntpServer = TestingProperties.Instance.NTPServer;
        /// <summary>
        /// The default proxy is saved here and restored in Dispose. The constructor replaces it
        /// with one on a free local port where nothing listens.
        /// </summary>
        private readonly IWebProxy _proxy = WebRequest.DefaultWebProxy;
        private Process _chronyd;

        public NetworkTimeTests()
        {
            Library.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + LocalHttpServer.FreePort());
        }

        /// <summary>
        /// Mono binds with SO_REUSEADDR, so a trial bind can't tell; the kernel's socket table can.
        /// </summary>
        private static bool NtpPortTaken()
        {
            // Column 1 of /proc/net/udp is the local address as hex IP:port, and 007B is 123 in
            // hex.
            return File.ReadLines("/proc/net/udp").Skip(1).Any(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1].EndsWith(":007B"));
        }

        [Fact]
        public void NetworkTimeFromTheLocalServerIsCloseToTheClock()
        {
            if (!NtpPortTaken())
            {
                Directory.CreateDirectory(_dir);
                string conf = Path.Combine(_dir, "chrony.conf");
                File.WriteAllText(conf, "port 123\nbindaddress 127.0.0.1\nallow 127.0.0.1\nlocal stratum 10\ncmdport 0\npidfile " + Path.Combine(_dir, "chronyd.pid") + "\n");
                // -x keeps chronyd from adjusting the system clock. -n keeps it in the foreground,
                // so Dispose can kill the process.
                _chronyd = Process.Start(new ProcessStartInfo("/usr/sbin/chronyd", "-x -n -f " + conf) { UseShellExecute = false });
                // Waits up to 50 × 100 ms = 5 s for chronyd to bind the port.
                for (int i = 0; i < 50 && !NtpPortTaken(); i++)
                {
                    Thread.Sleep(100);
                }
            }
            TestingProperties.Instance.NTPServer = "127.0.0.1";

            TimeSpan? diff = TimeUtils.GetNTPTimeDiff();

            Assert.NotNull(diff);
            // The local server reports this machine's own clock, so the difference should be near
            // zero.
            Assert.InRange(diff.Value.TotalSeconds, -5, 5);
            Assert.Equal(DateTimeKind.Utc, TimeUtils.GetNTPTime("127.0.0.1").Kind);
        }

        [Fact]
        public void WithNoServerTheFailureValueComesBack()
        {
            TestingProperties.Instance.NTPServer = "127.0.0.2";

            Assert.True(TimeUtils.GetNTPTime("127.0.0.2").Year <= 1970);
            Assert.Null(TimeUtils.GetNTPTimeDiff());
        }

        [Fact]
        public void TheFailureValueIsTheStartOf1970InAnyTimeZone()
        {
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            // TimeZoneInfo caches the local zone. Clearing it makes the TZ change take effect, and
            // it is cleared again after TZ is restored.
            TimeZoneInfo.ClearCachedData();
            try
            {
                // The failure value must be exactly 1970-01-01, not shifted to the local zone.
                Assert.Equal(new DateTime(1970, 1, 1), NtpClient.GetNetworkTime("127.0.0.2"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        public void Dispose()
        {
            TestingProperties.Instance.NTPServer = _ntpServer;
            WebRequest.DefaultWebProxy = _proxy;
            if (_chronyd != null)
            {
                _chronyd.Kill();
                _chronyd.WaitForExit();
            }
            if (Directory.Exists(_dir))
            {
                Directory.Delete(_dir, true);
            }
        }
    }
}
