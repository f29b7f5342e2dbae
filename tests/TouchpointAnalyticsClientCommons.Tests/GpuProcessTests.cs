using System;
using System.Diagnostics;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class GpuProcessTests
    {
        public GpuProcessTests()
        {
            Library.Start();
        }

        [Fact]
        public void ProcessNamedLikeTheHelperButStartedElsewhereIsKilled()
        {
            var handler = new GPUProcessInfoHandler();
            string folder = Path.Combine(Path.GetTempPath(), "GpuProcessTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string impostor = Path.Combine(folder, handler.GpuInfoProcessName);
            // The copy runs sleep under the helper's process name but from a folder other than the
            // helper's own.
            File.Copy("/bin/sleep", impostor);
            Process process = Process.Start(new ProcessStartInfo(impostor, "60") { UseShellExecute = false });
            try
            {
                handler.KillAllMalwareGpuProcess();

                // The handler must end it within 5 seconds; sleep was asked for 60, so it would
                // not exit by itself.
                Assert.True(process.WaitForExit(5000));
            }
            finally
            {
                // Kills the copy if the handler did not, so no process holds the folder open.
                if (!process.HasExited)
                    process.Kill();
                Directory.Delete(folder, true);
            }
        }
    }
}
