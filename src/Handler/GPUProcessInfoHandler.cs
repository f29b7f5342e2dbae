using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    /// <summary>
    /// Starts, watches and stops the signed GPU helper process that answers a graphics provider
    /// over its named pipe. A process with the helper's name that was not started from the
    /// helper's own file is treated as malware and killed.
    /// </summary>
    public class GPUProcessInfoHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(GPUProcessInfoHandler));
        private const string GPU_PROCESS_EXE_NAME = "TouchpointGpu.exe";

        /// <summary>
        /// Vendor ids of the adapters the helper reads: NVIDIA, AMD and Intel, as
        /// GraphicsManufacturerHelper knows them.
        /// </summary>
        private static readonly HashSet<string> SupportedManufacturerIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "10DE", "1002", "8086" };

        /// <summary>
        /// How long a killed process is given to go away before the next step.
        /// </summary>
        private const int KILL_WAIT_MS = 5000;

        /// <summary>
        /// Every member that reads or replaces GpuExeProcess takes this lock. StartGpuProcess and
        /// KillAllGpuProcess call StopGpuProcess while holding it, which works because Monitor
        /// locks are re-entrant on one thread.
        /// </summary>
        private readonly object _processLock = new object();

        /// <summary>
        /// Source name written with the event log entries.
        /// </summary>
        private static string ProviderName { get { return typeof(GPUProcessInfoHandler).Name; } }

        /// <summary>
        /// The helper this handler started; null before the first start and after a stop.
        /// </summary>
        public Process GpuExeProcess { get; private set; }

        public FileInfo GPUProcesExeFileInfo
        {
            // Built on each access, so Exists is read fresh in StartGpuProcess.
            get { return new FileInfo(FileSystemUtils.BaseProviderDataSourcePath + "\\Provider Data Sources\\_Shared\\TouchpointGpu\\" + GPU_PROCESS_EXE_NAME); }
        }

        public string GpuInfoProcessName
        {
            // The name without ".exe", as Process.GetProcessesByName expects.
            get { return Path.GetFileNameWithoutExtension(GPU_PROCESS_EXE_NAME); }
        }

        /// <summary>
        /// Hardware id and provider of the request in flight, set by the caller before it sends the
        /// request; an abnormal exit of the helper is reported against them.
        /// </summary>
        public string RequestedHardwareId { get; set; }
        public string RequestedProviderName { get; set; }

        /// <summary>
        /// Starts the helper with the arguments after checking its signature; an unsigned or
        /// missing helper is never started. True when the helper is running.
        /// </summary>
        public bool StartGpuProcess(string arguments)
        {
            lock (_processLock)
            {
                FileInfo exeFile = GPUProcesExeFileInfo;
                try
                {
                    if (!exeFile.Exists)
                    {
                        ReportStartFailure(string.Format("{0} not found at {1}.", exeFile.Name, exeFile.FullName));
                        return false;
                    }

                    // Both checks run before any running helper is stopped, so a failed check
                    // leaves that helper running.
                    if (!SecurityUtils.VerifyFileSignature(exeFile))
                    {
                        ReportStartFailure(string.Format("{0} is not signed, found at {1}.", exeFile.Name, exeFile.FullName));
                        return false;
                    }

                    // A helper left from an earlier start is stopped first, so one handler never
                    // owns two.
                    StopGpuProcess();

                    // Without EnableRaisingEvents the Exited handler is never called.
                    Process process = new Process
                    {
                        StartInfo = new ProcessStartInfo(exeFile.FullName)
                        {
                            Arguments = arguments,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden,
                            WorkingDirectory = exeFile.DirectoryName
                        },
                        EnableRaisingEvents = true
                    };
                    // Subscribed before Start, so an exit soon after the start is still reported.
                    process.Exited += OnGpuProcessExited;

                    // A process that did not start is dropped here and never becomes
                    // GpuExeProcess.
                    if (!process.Start())
                    {
                        process.Exited -= OnGpuProcessExited;
                        process.Dispose();
                        ReportStartFailure(string.Format("{0} did not start.", exeFile.FullName));
                        return false;
                    }

                    // Stored only after a successful start.
                    GpuExeProcess = process;
                    LOG.Info(string.Format("Started {0} with id {1} and arguments '{2}'", exeFile.FullName, process.Id, arguments));
                    return true;
                }
                catch (Exception ex)
                {
                    // Any exception, from the signature check, the stop or the start, is reported
                    // like the checks above; nothing is thrown to the caller.
                    ReportStartFailure(string.Format("Failed to start {0}. Error {1}", exeFile.FullName, ex.Message));
                    return false;
                }
            }
        }

        /// <summary>
        /// Stops the helper this handler started, if it still runs, and forgets it.
        /// </summary>
        public void StopGpuProcess()
        {
            lock (_processLock)
            {
                Process process = GpuExeProcess;
                // Cleared before the kill, so a failed kill still leaves the handler without a
                // process and a later start is not blocked.
                GpuExeProcess = null;
                if (process == null)
                {
                    return;
                }

                try
                {
                    // A stop asked for here is not an abnormal exit.
                    process.Exited -= OnGpuProcessExited;
                    // Refresh drops cached state so HasExited reflects the process now.
                    process.Refresh();
                    if (!process.HasExited)
                    {
                        process.Kill();
                        // Waits at most KILL_WAIT_MS; after a timeout the object is still disposed
                        // and the process may not be gone yet.
                        process.WaitForExit(KILL_WAIT_MS);
                        LOG.Info(string.Format("Stopped {0} with id {1}", GpuInfoProcessName, process.Id));
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn(string.Format("Failed to stop {0}. Error {1}", GpuInfoProcessName, ex.Message));
                }
                finally
                {
                    // Disposed on every path, also when Kill throws.
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Kills every process with the helper's name, the one this handler started included.
        /// </summary>
        public void KillAllGpuProcess()
        {
            lock (_processLock)
            {
                // The own helper goes through StopGpuProcess first, so its Exited handler is
                // removed and this kill is not logged as an abnormal exit.
                StopGpuProcess();
                foreach (Process process in GetGpuProcesses())
                {
                    using (process)
                    {
                        // Not written to the event log, unlike a malware kill.
                        Kill(process, "GPU process", false);
                    }
                }
            }
        }

        /// <summary>
        /// Kills every process with the helper's name whose file is not the helper's own file. A
        /// process whose file cannot be read is left running and logged.
        /// </summary>
        public void KillAllMalwareGpuProcess()
        {
            lock (_processLock)
            {
                // Both sides go through NormalizePath and are compared ignoring case, so only a
                // different file makes a process count as malware.
                string expectedPath = NormalizePath(GPUProcesExeFileInfo.FullName);
                foreach (Process process in GetGpuProcesses())
                {
                    using (process)
                    {
                        string path;
                        try
                        {
                            // Reading MainModule can fail, for example without access to the
                            // process; such a process is skipped, not killed.
                            path = NormalizePath(process.MainModule.FileName);
                        }
                        catch (Exception ex)
                        {
                            LOG.Warn(string.Format("Unable to read the file of {0} with id {1}. Error {2}", GpuInfoProcessName, process.Id, ex.Message));
                            continue;
                        }

                        if (!string.Equals(path, expectedPath, StringComparison.OrdinalIgnoreCase))
                        {
                            Kill(process, "malware GPU process started from " + path, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True while the helper this handler started runs.
        /// </summary>
        public bool TouchpointGPUProcessisRunning()
        {
            lock (_processLock)
            {
                try
                {
                    if (GpuExeProcess == null)
                    {
                        return false;
                    }
                    // Refresh drops cached state so HasExited is current.
                    GpuExeProcess.Refresh();
                    return !GpuExeProcess.HasExited;
                }
                catch (Exception ex)
                {
                    LOG.Warn(string.Format("Unable to read the state of {0}. Error {1}", GpuInfoProcessName, ex.Message));
                    // A state that cannot be read counts as not running.
                    return false;
                }
            }
        }

        /// <summary>
        /// True while the client core runs in another process; the graphics providers then leave
        /// the helper and its pipe alone.
        /// </summary>
        public bool IsTouchpointClientIsRunning()
        {
            try
            {
                string clientProcessName = Path.GetFileNameWithoutExtension(TouchpointAnalyticsClientConstants.ExeName);
                // This process is left out, so a caller never finds itself.
                int currentProcessId = Process.GetCurrentProcess().Id;
                Process[] processes = Process.GetProcessesByName(clientProcessName);
                try
                {
                    return processes.Any(process => process.Id != currentProcessId);
                }
                finally
                {
                    // Every Process from GetProcessesByName holds a handle; all are disposed, not
                    // only those Any looked at.
                    foreach (Process process in processes)
                    {
                        process.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Warn("Unable to tell whether the client core is running. Error " + ex.Message);
                // When the check fails, the core counts as not running.
                return false;
            }
        }

        /// <summary>
        /// True when one of the vendor ids is one the helper supports.
        /// </summary>
        public bool IsSupportedManufacturePresent(HashSet<string> manufacturersList)
        {
            // A null list or null ids never match; case is ignored, so "10de" matches "10DE".
            bool present = manufacturersList != null && manufacturersList.Any(id => id != null && SupportedManufacturerIds.Contains(id));
            if (!present)
            {
                LOG.Info(string.Format("No supported graphics manufacturer in '{0}'", manufacturersList == null ? string.Empty : string.Join(",", manufacturersList)));
            }
            return present;
        }

        /// <summary>
        /// Runs on a thread-pool thread outside _processLock; it reports RequestedHardwareId and
        /// RequestedProviderName as they are at that moment.
        /// </summary>
        private void OnGpuProcessExited(object sender, EventArgs e)
        {
            try
            {
                Process process = sender as Process;
                int exitCode = process.ExitCode;
                // Exit code 0 is a normal end; any other code goes to the event log.
                if (exitCode != 0)
                {
                    string msg = string.Format("{0} exited with code {1} while serving hardware id '{2}' for provider '{3}'.",
                        GpuInfoProcessName, exitCode, RequestedHardwareId, RequestedProviderName);
                    LOG.Warn(msg);
                    EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information, WindowsEventCodes.TouchpointGpu_Abnormally_Exited, ProviderName, EventLogEntryType.Error);
                }
                else
                {
                    LOG.Info(string.Format("{0} exited with code 0", GpuInfoProcessName));
                }
            }
            catch (Exception ex)
            {
                LOG.Warn(string.Format("Unable to read the exit of {0}. Error {1}", GpuInfoProcessName, ex.Message));
            }
        }

        private Process[] GetGpuProcesses()
        {
            try
            {
                return Process.GetProcessesByName(GpuInfoProcessName);
            }
            catch (Exception ex)
            {
                LOG.Warn(string.Format("Unable to list the {0} processes. Error {1}", GpuInfoProcessName, ex.Message));
                // An empty array lets the kill loops run with nothing to do.
                return new Process[0];
            }
        }

        /// <summary>
        /// A kill is written to the event log when reported, i.e. for malware.
        /// </summary>
        private void Kill(Process process, string description, bool report)
        {
            try
            {
                int processId = process.Id;
                process.Kill();
                // Bounded wait; the message is written even if the process has not gone within
                // KILL_WAIT_MS.
                process.WaitForExit(KILL_WAIT_MS);
                string msg = string.Format("Killed {0} with id {1}.", description, processId);
                LOG.Info(msg);
                if (report)
                {
                    EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Warning, WindowsEventCodes.TouchpointGpu_Kill_Status, ProviderName, EventLogEntryType.Warning);
                }
            }
            catch (Exception ex)
            {
                LOG.Warn(string.Format("Failed to kill {0}. Error {1}", description, ex.Message));
            }
        }

        private void ReportStartFailure(string msg)
        {
            LOG.Warn(msg);
            EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information, WindowsEventCodes.TouchpointGPURunningFailed, ProviderName, EventLogEntryType.Error);
        }

        /// <summary>
        /// Full path with the platform's separator, so the helper's path, built with backslashes,
        /// compares equal to the path the system reports for the running process.
        /// </summary>
        private static string NormalizePath(string path)
        {
            // GetFullPath also resolves relative parts: "C:\A\..\B\TouchpointGpu.exe" becomes
            // "C:\B\TouchpointGpu.exe".
            return Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar));
        }
    }
}
