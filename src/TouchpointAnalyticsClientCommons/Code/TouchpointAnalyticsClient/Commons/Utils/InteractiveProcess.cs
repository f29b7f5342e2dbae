using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Starts a helper on the desktop of the active console session from a LocalSystem service,
    /// and reads that session's id and the SID of its signed-in user. Every failure is logged and
    /// reported as false, an invalid session id or an empty SID; nothing is thrown.
    /// </summary>
    public class InteractiveProcess
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(InteractiveProcess));

        /// <summary>
        /// WTSGetActiveConsoleSessionId returns this when no session is attached to the console;
        /// it is also the answer when the session cannot be read at all.
        /// </summary>
        private const uint INVALID_SESSION_ID = 0xFFFFFFFF;

        private const uint MAXIMUM_ALLOWED = 0x02000000;
        private const uint TOKEN_DUPLICATE = 0x0002;
        private const int SECURITY_IDENTIFICATION = 1;
        private const int TOKEN_PRIMARY = 1;

        private const uint NORMAL_PRIORITY_CLASS = 0x00000020;
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const uint CREATE_NO_WINDOW = 0x08000000;
        private const int STARTF_USESHOWWINDOW = 0x00000001;
        private const short SW_HIDE = 0;

        /// <summary>
        /// The interactive window station and desktop of the session; without it the process would
        /// land on the service's invisible desktop.
        /// </summary>
        private const string INTERACTIVE_DESKTOP = @"winsta0\default";

        /// <summary>
        /// A process of the session that runs as LocalSystem; its token is the one used to start a
        /// helper as LocalSystem inside the user's session, so no elevation prompt is shown.
        /// </summary>
        private const string SYSTEM_SESSION_PROCESS_NAME = "winlogon";

        /// <summary>
        /// Native PROCESS_INFORMATION. The handles are closed before the structure is handed back,
        /// so only the ids are meaningful to a caller.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PROC_INFO
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        /// <summary>
        /// The command line is a StringBuilder because CreateProcessAsUserW may write into it.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, StringBuilder commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
            IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROC_INFO processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Id of the session attached to the physical console, or 0xFFFFFFFF when there is none or
        /// it cannot be read.
        /// </summary>
        public static uint GetActiveSessionId()
        {
            try
            {
                uint sessionId = WTSGetActiveConsoleSessionId();
                if (sessionId == INVALID_SESSION_ID)
                {
                    LOG.Warn("No session is attached to the console.");
                }
                return sessionId;
            }
            catch (Exception ex)
            {
                LOG.Error("Failed to get the active console session id. Error " + ex.Message);
                return INVALID_SESSION_ID;
            }
        }

        /// <summary>
        /// SID (S-1-5-21-...) of the user signed in to the active console session, or an empty
        /// string when no user is signed in or the token cannot be had (the caller needs the
        /// privilege WTSQueryUserToken requires, normally LocalSystem).
        /// </summary>
        public static string GetSid()
        {
            IntPtr userToken = IntPtr.Zero;
            try
            {
                uint sessionId = GetActiveSessionId();
                if (sessionId == INVALID_SESSION_ID)
                {
                    return string.Empty;
                }

                if (!WTSQueryUserToken(sessionId, out userToken))
                {
                    LOG.Warn(string.Format("Failed to get the user token of session {0}. Error code {1}", sessionId, Marshal.GetLastWin32Error()));
                    return string.Empty;
                }

                // WindowsIdentity takes its own copy of the token, so ours is closed below.
                using (WindowsIdentity identity = new WindowsIdentity(userToken))
                {
                    return identity.User != null ? identity.User.Value : string.Empty;
                }
            }
            catch (Exception ex)
            {
                LOG.Error("Failed to get the SID of the signed-in user. Error " + ex.Message);
                return string.Empty;
            }
            finally
            {
                CloseNativeHandle(userToken);
            }
        }

        /// <summary>
        /// Starts the executable as the user signed in to the active console session, with that
        /// user's environment, hidden on the session's desktop.
        /// </summary>
        public static bool StartProcessAsUser(string exe, string args, out PROC_INFO procInfo)
        {
            procInfo = new PROC_INFO();
            IntPtr userToken = IntPtr.Zero;
            IntPtr primaryToken = IntPtr.Zero;
            IntPtr environment = IntPtr.Zero;
            try
            {
                uint sessionId = GetActiveSessionId();
                if (sessionId == INVALID_SESSION_ID)
                {
                    return false;
                }

                if (!WTSQueryUserToken(sessionId, out userToken))
                {
                    LOG.Warn(string.Format("Failed to get the user token of session {0}. Error code {1}", sessionId, Marshal.GetLastWin32Error()));
                    return false;
                }

                if (!DuplicatePrimaryToken(userToken, exe, out primaryToken))
                {
                    return false;
                }

                uint creationFlags = NORMAL_PRIORITY_CLASS | CREATE_NO_WINDOW;
                if (CreateEnvironmentBlock(out environment, primaryToken, false))
                {
                    creationFlags |= CREATE_UNICODE_ENVIRONMENT;
                }
                else
                {
                    // Without the user's block the helper inherits the service's environment.
                    LOG.Warn(string.Format("Failed to create the user environment block. Error code {0}", Marshal.GetLastWin32Error()));
                    environment = IntPtr.Zero;
                }

                return CreateInteractiveProcess(primaryToken, exe, args, creationFlags, environment, out procInfo);
            }
            catch (Exception ex)
            {
                LOG.Error(string.Format("Failed to start {0} as the signed-in user. Error {1}", exe, ex.Message));
                return false;
            }
            finally
            {
                if (environment != IntPtr.Zero)
                {
                    DestroyEnvironmentBlock(environment);
                }
                CloseNativeHandle(primaryToken);
                CloseNativeHandle(userToken);
            }
        }

        /// <summary>
        /// Starts the executable as LocalSystem on the desktop of the active console session, using
        /// a copy of the token of that session's winlogon process.
        /// </summary>
        public static bool StartProcessAndBypassUAC(string exe, string args, out PROC_INFO procInfo)
        {
            procInfo = new PROC_INFO();
            IntPtr processHandle = IntPtr.Zero;
            IntPtr processToken = IntPtr.Zero;
            IntPtr primaryToken = IntPtr.Zero;
            try
            {
                uint sessionId = GetActiveSessionId();
                if (sessionId == INVALID_SESSION_ID)
                {
                    return false;
                }

                uint winlogonProcessId = 0;
                foreach (Process process in Process.GetProcessesByName(SYSTEM_SESSION_PROCESS_NAME))
                {
                    using (process)
                    {
                        if ((uint)process.SessionId == sessionId)
                        {
                            winlogonProcessId = (uint)process.Id;
                        }
                    }
                }

                if (winlogonProcessId == 0)
                {
                    LOG.Warn(string.Format("No {0} process found in session {1}", SYSTEM_SESSION_PROCESS_NAME, sessionId));
                    return false;
                }

                processHandle = OpenProcess(MAXIMUM_ALLOWED, false, winlogonProcessId);
                if (processHandle == IntPtr.Zero)
                {
                    LOG.Warn(string.Format("Failed to open process {0}. Error code {1}", winlogonProcessId, Marshal.GetLastWin32Error()));
                    return false;
                }

                if (!OpenProcessToken(processHandle, TOKEN_DUPLICATE, out processToken))
                {
                    LOG.Warn(string.Format("Failed to open the token of process {0}. Error code {1}", winlogonProcessId, Marshal.GetLastWin32Error()));
                    return false;
                }

                if (!DuplicatePrimaryToken(processToken, exe, out primaryToken))
                {
                    return false;
                }

                return CreateInteractiveProcess(primaryToken, exe, args, NORMAL_PRIORITY_CLASS | CREATE_NO_WINDOW, IntPtr.Zero, out procInfo);
            }
            catch (Exception ex)
            {
                LOG.Error(string.Format("Failed to start {0} in the console session. Error {1}", exe, ex.Message));
                return false;
            }
            finally
            {
                CloseNativeHandle(primaryToken);
                CloseNativeHandle(processToken);
                CloseNativeHandle(processHandle);
            }
        }

        private static bool DuplicatePrimaryToken(IntPtr token, string exe, out IntPtr primaryToken)
        {
            if (DuplicateTokenEx(token, MAXIMUM_ALLOWED, IntPtr.Zero, SECURITY_IDENTIFICATION, TOKEN_PRIMARY, out primaryToken))
            {
                return true;
            }

            string msg = string.Format("Failed to duplicate the token to start {0}. Error code {1}", exe, Marshal.GetLastWin32Error());
            LOG.Error(msg);
            EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information, WindowsEventCodes.InteractiveProcessDuplicateTokenFailure,
                typeof(InteractiveProcess).Name, EventLogEntryType.Error);
            primaryToken = IntPtr.Zero;
            return false;
        }

        private static bool CreateInteractiveProcess(IntPtr primaryToken, string exe, string args, uint creationFlags, IntPtr environment, out PROC_INFO procInfo)
        {
            STARTUPINFO startupInfo = new STARTUPINFO();
            startupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFO));
            startupInfo.lpDesktop = INTERACTIVE_DESKTOP;
            startupInfo.dwFlags = STARTF_USESHOWWINDOW;
            startupInfo.wShowWindow = SW_HIDE;

            // The executable is quoted so a path with spaces is not split into arguments.
            StringBuilder commandLine = new StringBuilder(string.Format("\"{0}\" {1}", exe, args));

            if (!CreateProcessAsUser(primaryToken, exe, commandLine, IntPtr.Zero, IntPtr.Zero, false, creationFlags,
                environment, null, ref startupInfo, out procInfo))
            {
                LOG.Warn(string.Format("Failed to create process {0}. Error code {1}", exe, Marshal.GetLastWin32Error()));
                return false;
            }

            // Callers only need the process id; the handles are closed so they do not leak.
            CloseNativeHandle(procInfo.hThread);
            CloseNativeHandle(procInfo.hProcess);
            procInfo.hThread = IntPtr.Zero;
            procInfo.hProcess = IntPtr.Zero;
            return true;
        }

        private static void CloseNativeHandle(IntPtr handle)
        {
            if (handle != IntPtr.Zero)
            {
                CloseHandle(handle);
            }
        }
    }
}
