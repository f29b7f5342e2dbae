using System;
using System.Runtime.InteropServices;
using log4net;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils.AuthenticodeHelper
{
    /// <summary>
    /// Native WINTRUST_FILE_INFO: the path of the file whose embedded signature is checked. The
    /// path is copied to unmanaged memory and freed on Dispose.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    class WinTrustFileInfo : IDisposable
    {
        /// <summary>
        /// Field order and types must match the native struct; sequential layout writes them as
        /// declared, with StructSize first.
        /// </summary>
        UInt32 StructSize = (UInt32)Marshal.SizeOf(typeof(WinTrustFileInfo));
        IntPtr pszFilePath;
        /// <summary>
        /// hFile stays zero, so the file is named by its path only.
        /// </summary>
        IntPtr hFile = IntPtr.Zero;
        IntPtr pgKnownSubject = IntPtr.Zero;

        public WinTrustFileInfo(string filePath)
        {
            // This unmanaged copy is freed only by Dispose, so it outlives the native call.
            pszFilePath = Marshal.StringToCoTaskMemUni(filePath);
        }

        public void Dispose()
        {
            if (pszFilePath != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(pszFilePath);
                pszFilePath = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Native WINTRUST_DATA for one file, with no UI and no state kept between calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    class WinTrustData : IDisposable
    {
        UInt32 StructSize = (UInt32)Marshal.SizeOf(typeof(WinTrustData));
        IntPtr PolicyCallbackData = IntPtr.Zero;
        IntPtr SIPClientData = IntPtr.Zero;
        WinTrustDataUIChoice UIChoice = WinTrustDataUIChoice.None;
        /// <summary>
        /// No revocation lookup is made for the signing certificate.
        /// </summary>
        WinTrustDataRevocationChecks RevocationChecks = WinTrustDataRevocationChecks.None;
        WinTrustDataChoice UnionChoice = WinTrustDataChoice.File;
        IntPtr FileInfoPtr;
        /// <summary>
        /// Ignore: no state handle is opened, so none has to be closed afterwards.
        /// </summary>
        WinTrustDataStateAction StateAction = WinTrustDataStateAction.Ignore;
        IntPtr StateData = IntPtr.Zero;
        [MarshalAs(UnmanagedType.LPWStr)]
        String URLReference = null;
        UInt32 ProvFlags = 0;
        WinTrustDataUIContext UIContext = WinTrustDataUIContext.Execute;
        IntPtr pSignatureSettings = IntPtr.Zero;

        public WinTrustData(WinTrustFileInfo fileInfo)
        {
            // Sized to the managed layout of WinTrustFileInfo, which the native side reads as
            // WINTRUST_FILE_INFO.
            FileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            // Copies the fields, and so only the pointer to the path; fileInfo must stay
            // undisposed until WinVerifyTrust returns. false: the buffer is new, with nothing old
            // to free.
            Marshal.StructureToPtr(fileInfo, FileInfoPtr, false);
        }

        public void Dispose()
        {
            if (FileInfoPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(FileInfoPtr);
                FileInfoPtr = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Authenticode check of a file through WinVerifyTrust: the embedded signature must match the
    /// file content and chain to a trusted root.
    /// </summary>
    public static class WinTrust
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WinTrust));

        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// WINTRUST_ACTION_GENERIC_VERIFY_V2: the Authenticode policy provider.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust([In] IntPtr hwnd, [In] [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, [In, Out] WinTrustData pWVTData);

        /// <summary>
        /// True only when WinVerifyTrust returns success for the file; any other result, and any
        /// failure to call it, is logged and gives false.
        /// </summary>
        public static bool VerifyAuthenticodeSignature(string path)
        {
            try
            {
                // Disposed in reverse order: data first, then fileInfo, whose path memory data
                // still points to.
                using (WinTrustFileInfo fileInfo = new WinTrustFileInfo(path))
                using (WinTrustData data = new WinTrustData(fileInfo))
                {
                    // No window: INVALID_HANDLE_VALUE tells WinVerifyTrust there is no interactive
                    // user to ask.
                    uint result = WinVerifyTrust(INVALID_HANDLE_VALUE, WINTRUST_ACTION_GENERIC_VERIFY_V2, data);
                    // Any nonzero result fails, whether the file is unsigned, altered or
                    // untrusted; the hex code in the log tells them apart.
                    if (result != 0)
                    {
                        LOG.Warn(string.Format("Authenticode signature of {0} is not verified. WinVerifyTrust result 0x{1:X8}", path, result));
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A failed native call or marshalling error also gives false; this method never
                // throws.
                LOG.Error(string.Format("Unable to verify the Authenticode signature of {0}. Error {1}", path, ex.Message));
                return false;
            }
        }
    }
}
