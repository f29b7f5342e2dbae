/*
 * Identifies the process at the other end of a named pipe and checks the signature of its
 * executable. The process id comes from kernel32: for a client stream it is the server's id,
 * otherwise the client's. For a client stream the executable path is the PathName of the Windows
 * service running in that process, found through WMI. For a server stream the path comes from
 * QueryFullProcessImageName. ValidateEndpointCertificate strips quoting from that path and passes
 * the file if either SecurityUtils check accepts it.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib
{
    public class NamedPipeSecurityHelper
    {
        static readonly IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper.IEventLog _logManager = IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper.EventLogManager.GetEventLogWrapper(typeof(NamedPipeSecurityHelper));
        protected static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(NamedPipeSecurityHelper));

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr Pipe, out long ClientProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(IntPtr Pipe, out uint ClientProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool QueryFullProcessImageName([In] IntPtr hProcess, [In] int dwFlags, [Out] StringBuilder lpExeName, ref int lpdwSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(ProcessAccessFlags processAccess, bool bInheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Returns the peer's process id; any exception is logged and 0 is returned.
        /// </summary>
        public static int GetPipeCallerName(PipeStream pipeStream)
        {
            int pid = 0;
            // The raw handle is borrowed from the stream's SafePipeHandle and is valid only while
            // the stream stays open.
            IntPtr handle = pipeStream.SafePipeHandle.DangerousGetHandle();
            try 
            { 
                if (pipeStream is NamedPipeClientStream)
                {
                    uint processId = 0;
                    GetNamedPipeServerProcessId(handle, out processId);
                    pid = (int)processId;
                }
                else
                {
                    long processId = 0;
                    GetNamedPipeClientProcessId(handle, out processId);
                    pid = (int)processId;
                }
            }
            catch (Exception ex)
            {
                LOG.Error(string.Format("Error Getting Process Name for named-pipe: {0}", ex));
            }

            return pid;
        }

        /// <summary>
        /// Opens the process with limited query rights and reads its full image path into a
        /// 1024-character buffer; length goes in as the buffer capacity and the call updates it.
        /// Returns an empty string if the query fails, and throws with the last Win32 error if the
        /// process cannot be opened.
        /// </summary>
        private static string GetProcessPath(int pProcessId)
        {
            string nameOfCaller = string.Empty;
            var fullPathToCaller = new StringBuilder(1024);
            var hProcess = OpenProcess(ProcessAccessFlags.QueryLimitedInformation, false, pProcessId);

            if (hProcess != IntPtr.Zero)
            {
                try
                {
                    int length = fullPathToCaller.Capacity;
                    if (QueryFullProcessImageName(hProcess, 0, fullPathToCaller, ref length))
                    {
                        nameOfCaller = fullPathToCaller.ToString();
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    // Runs even when the query throws, so the process handle is always closed.
                    CloseHandle(hProcess);
                }
            }
            else
            {
                var hresult = Marshal.GetLastWin32Error();
                throw new Exception(string.Format("Unable to query information from processId {0} Last Win32ErrorCode {1}", pProcessId, hresult));
            }
            return nameOfCaller;
        }

        /// <summary>
        /// Win32 process access rights; only QueryLimitedInformation is requested in this class.
        /// </summary>
        private enum ProcessAccessFlags : uint
        {
            All = 0x001F0FFF,
            Terminate = 0x00000001,
            CreateThread = 0x00000002,
            VirtualMemoryOperation = 0x00000008,
            VirtualMemoryRead = 0x00000010,
            VirtualMemoryWrite = 0x00000020,
            DuplicateHandle = 0x00000040,
            CreateProcess = 0x000000080,
            SetQuota = 0x00000100,
            SetInformation = 0x00000200,
            QueryInformation = 0x00000400,
            QueryLimitedInformation = 0x00001000,
            Synchronize = 0x00100000
        }

        /// <summary>
        /// Makes two WMI lookups. First, Win32_Service is searched for a service whose ProcessId
        /// matches, and only the first name returned is kept. Then that service is loaded by name
        /// to read its PathName, which may include quotes and arguments. Any error is logged and
        /// rethrown.
        /// </summary>
        private static string GetProcessPathWMI(int pProcessId)
        {
            string nameOfCaller = "";
            string serviceNameKey = string.Empty;

            try
            {
                using (ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT Name FROM Win32_Service WHERE ProcessId = " + pProcessId))
                using (ManagementObjectCollection services = mos.Get())
                {
                    foreach (ManagementObject mo in services)
                    {
                        using (mo)
                        {
                            serviceNameKey = mo["Name"].ToString();
                        }
                        break;
                    }
                }

                using (ManagementObject wmiService = new ManagementObject("Win32_Service.Name='" + serviceNameKey + "'"))
                {
                    wmiService.Get();
                    nameOfCaller = wmiService["PathName"].ToString();
                }
            }
            catch(Exception ex)
            {
                LOG.Error("Error reading file path from Windows Service PID");
                throw ex;
            }
            return nameOfCaller;
        }

        /// <summary>
        /// The test-mode bypass applies only when TestMode is on and the machine-level TA_ENV
        /// variable is exactly stable or STABLE. Otherwise the method returns true when a signature
        /// check passes and false when both fail, and it throws on any lookup error.
        /// </summary>
        public static bool ValidateEndpointCertificate(PipeStream pPipeStream)
        {
            var enviroment = Environment.GetEnvironmentVariable("TA_ENV", EnvironmentVariableTarget.Machine);

            if (TestingProperties.Instance.TestMode)
            {
                if (enviroment == "stable" || enviroment == "STABLE")
                {
                    LOG.Info("Debug mode on, skipping HPSIGN check on named pipe connections :: " + pPipeStream);
                    return true;
                }
            }
            bool status = false;
            try
            {
                int pid = 0;
                string fullFileNamePath = string.Empty;
                IntPtr handle = pPipeStream.SafePipeHandle.DangerousGetHandle();
                // A client stream's peer is a server, which is looked up as a Windows service
                // through WMI; a server stream's peer is a client process, whose image path is
                // read directly.
                if (pPipeStream is NamedPipeClientStream)
                {
                    uint processId = 0;
                    GetNamedPipeServerProcessId(handle, out processId);
                    pid = (int)processId;
                    fullFileNamePath = GetProcessPathWMI(pid);
                }
                else 
                {
                    long processId = 0;
                    GetNamedPipeClientProcessId(handle, out processId);
                    pid = (int)processId;
                    fullFileNamePath = GetProcessPath(pid);
                }
              
                // A service's PathName can be a quoted executable followed by arguments, for example
                // "\"C:\\App\\a.exe\" -k arg"; only the quoted executable is kept.
                int closingQuote = fullFileNamePath.StartsWith("\"") ? fullFileNamePath.IndexOf('"', 1) : -1;
                // For the example above, closingQuote is 13 and Substring(1, 12) yields
                // C:\App\a.exe. Without a leading quote, or with no second quote, the path is left
                // as it is.
                if (closingQuote > 0)
                {
                    fullFileNamePath = fullFileNamePath.Substring(1, closingQuote - 1);
                }

                // Trim removes quotes, spaces, apostrophes and backslashes from both ends only, so
                // 'C:\App\a.exe ' becomes C:\App\a.exe.
                fullFileNamePath = fullFileNamePath.Trim(new char[] { '"', ' ', '\'', '\\' });

                var fileToVerify = new FileInfo(fullFileNamePath);
                // The file passes if it verifies against the fixed signature key string or if
                // VerifyExternalApp accepts it; either check alone is enough.
                if (SecurityUtils.VerifyFileSignature(fileToVerify, "ltIeoabx6sZpCYtMVqVijvLX1V5z13IUSHfe0f+k9Ugu4Oe831hjLbAgZytxD/QcC6VXJRphRf8TaXgeKUMHKQ==") || SecurityUtils.VerifyExternalApp(fileToVerify))
                {
                    status = true;
                }
                else
                {
                    string message = string.Format("Signature check failed for {0}, PID = {1}.", fullFileNamePath, pid);
                    LOG.Warn(message);
                    _logManager.LogWindowsEventWarning(message, Commons.Objects.WindowsEventCodes.NamedPipe_SignatureCheckFailed);
                }

            }
            catch (Exception ex)
            {
                // The error is logged as information and then rethrown wrapped in a new exception,
                // so callers get an exception rather than false.
                string message = "Error during secured Named Pipe validation. Error Message: " + ex.Message;
                LOG.Info(message);
                _logManager.LogWindowsEventInformation(message, Commons.Objects.WindowsEventCodes.NamedPipe_SecuredNamedPipeValidation);
                throw new Exception("Error during secured Named Pipe validation. Error Message: " + ex.Message, ex);
            }
            return status;
        }

    }
}
