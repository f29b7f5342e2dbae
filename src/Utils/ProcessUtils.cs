/*
 * Two unrelated process helpers share this struct: its six instance fields form the buffer that
 * the native NtQueryInformationProcess call fills to find a process's parent, and its static
 * methods run one command line through a hidden cmd.exe, here used to rebuild performance-counter
 * settings with lodctr. Parent lookups return null rather than throwing when the query fails or
 * the parent is gone. A static lock lets only one command run at a time.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public struct ProcessUtils
    {
        static ILog LOG = LogManager.GetLogger(typeof(ProcessUtils));
        static Object lockObj = new object();

        // These members must match PROCESS_BASIC_INFORMATION
        internal IntPtr Reserved1;
        /// <summary>
        /// Order and count of these fields define the native layout; Marshal.SizeOf gives six
        /// pointer sizes, 48 bytes in a 64-bit process, so adding or reordering fields breaks the
        /// query.
        /// </summary>
        internal IntPtr PebBaseAddress;
        internal IntPtr Reserved2_0;
        internal IntPtr Reserved2_1;
        internal IntPtr UniqueProcessId;
        /// <summary>
        /// Holds the parent's process id; it is the only field read.
        /// </summary>
        internal IntPtr InheritedFromUniqueProcessId;

        [DllImport("ntdll.dll")]
        static extern int NtQueryInformationProcess(
           IntPtr processHandle, int processInformationClass,
           ref ProcessUtils processInformation, int processInformationLength, out int returnLength);

        /// <summary>
        /// Gets the parent process of current service process.
        /// </summary>
        /// <returns>all the information of parent process</returns>
        public static Process GetParentProcess()
        {
            return GetParentProcess(Process.GetCurrentProcess().Handle);
        }

        /// <summary>
        /// Gets the parent process of specified process.
        /// </summary>
        /// <param name="id">The process id.</param>
        /// <returns>All the information of parent process.</returns>
        public static Process GetParentProcess(int id)
        {
            Process process = Process.GetProcessById(id);
            return GetParentProcess(process.Handle);
        }

        /// <summary>
        /// Gets the parent process of a specified process.
        /// </summary>
        /// <param name="handle">The process handle.</param>
        /// <returns>All the information of parent process.</returns>
        public static Process GetParentProcess(IntPtr handle)
        {
            ProcessUtils pbi = new ProcessUtils();
            int returnLength;
            // Information class 0 asks for basic process information; any nonzero status means the
            // buffer is not valid.
            int status = ProcessUtils.NtQueryInformationProcess(handle, 0, ref pbi, Marshal.SizeOf(pbi), out returnLength);
            if (status != 0)
                return null;

            try
            {
                // GetProcessById throws ArgumentException when no process has that id, for example
                // when the parent has already exited.
                return Process.GetProcessById(pbi.InheritedFromUniqueProcessId.ToInt32());
            }
            catch (ArgumentException)
            {
                // not found
                return null;
            }
        }

        public static void RunProcessSliently(string arguments)
        {
            Process processExe = new Process();
            try
            {
                Monitor.Enter(lockObj);

                // Waits at most one second; a slower command keeps running while its output is
                // read below.
                int WaitExitTime = 1000;

                processExe.StartInfo.FileName = "cmd.exe";
                processExe.StartInfo.Verb = "runas";
                processExe.StartInfo.RedirectStandardInput = true;
                processExe.StartInfo.RedirectStandardOutput = true;
                processExe.StartInfo.CreateNoWindow = true;
                processExe.StartInfo.UseShellExecute = false;

                processExe.Start();

                // The arguments are typed into cmd as one command line, and closing input lets cmd
                // exit after running it.
                processExe.StandardInput.WriteLine(arguments);
                processExe.StandardInput.Flush();
                processExe.StandardInput.Close();

                // wait a max for some time
                processExe.WaitForExit(WaitExitTime);

                // Reads output until end of stream or the first line containing "Info".
                while (!processExe.StandardOutput.EndOfStream)
                {
                    var line = processExe.StandardOutput.ReadLine();
                    if (line.Contains("Info"))
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Error(string.Format("Error While creating Process for argument [{0}].\nException : {1}", arguments, ex));
            }
            finally
            {
                Monitor.Exit(lockObj);
                processExe.Dispose();
            }
        }

        public static string RecoverPerfCounterCommand()
        {
            string perfArg = string.Empty;
            if (Environment.Is64BitOperatingSystem)
            {
                // The path is fixed under C:\windows, giving e.g. "C:\windows\SysWOW64\lodctr /r"
                // on a 64-bit system.
                perfArg += @"C:\windows\SysWOW64\";
            }
            else
            {
                perfArg += @"C:\windows\system32\";
            }
            perfArg += "lodctr /r";

            return perfArg;
        }
    }
}
