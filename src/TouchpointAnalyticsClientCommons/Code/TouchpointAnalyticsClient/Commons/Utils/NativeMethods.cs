/*
 * Collects P/Invoke declarations for Windows Installer functions in msi.dll, using Unicode strings
 * and SetLastError so callers can read Marshal.GetLastWin32Error after a failed call.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    internal static class NativeMethods
    {
        /// <summary>
        /// The msi.dll functions return an int status, where zero means success.
        /// </summary>
        internal const int NoError = 0;

        // From Windows Installer API
        [DllImport("msi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern int MsiEnumRelatedProducts(string lpUpgradeCode, int dwReserved, int iProductIndex,
            System.Text.StringBuilder lpProductBuf);

        // From Windows Installer API
        [DllImport("msi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern int MsiGetProductInfo(string product, string property,
            System.Text.StringBuilder valueBuf, ref int cchValueBuf);
    }
}
