using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    /// <summary>
    /// A Windows access token handle, closed with CloseHandle when disposed.
    /// </summary>
    public sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Private: the interop marshaler creates instances when a P/Invoke returns this type; true
        /// means the handle is owned and released here.
        /// </summary>
        private SafeTokenHandle()
            : base(true)
        {
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The runtime calls this once, for a valid handle only; zero and -1 are invalid by the
        /// base class.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            return CloseHandle(handle);
        }
    }
}
