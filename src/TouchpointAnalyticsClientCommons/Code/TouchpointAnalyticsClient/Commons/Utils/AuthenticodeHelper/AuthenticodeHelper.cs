/*
 * Declares native-compatible layouts and UInt32 enums whose members carry explicit values, so each
 * marshals as a fixed native constant regardless of declaration order.
 */
using System;
using System.Runtime.InteropServices;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils.AuthenticodeHelper
{
    public struct GUID
    {
        private int data1;
        private Int16 data2;
        private Int16 data3;
        /// <summary>
        /// SizeConst = 8 embeds the array inline as exactly 8 bytes, so the struct totals 4 + 2 + 2
        /// + 8 = 16 bytes, the size of a native GUID.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        private byte[] data4;
    }

    public struct CRYPTOAPI_BLOB
    {
        /// <summary>
        /// Byte length of the buffer at pbData; nothing here allocates or frees that memory.
        /// </summary>
        public UInt32 cbData;
        public System.IntPtr pbData;
    }

    enum WinTrustDataChoice : UInt32
    {
        File = 1,
        Catalog = 2,
        Blob = 3,
        Signer = 4,
        Certificate = 5
    }

    enum WinTrustDataUIContext : UInt32
    {
        Execute = 0,
        Install = 1
    }

    enum WinTrustDataUIChoice : UInt32
    {
        All = 1,
        None = 2,
        NoBad = 3,
        NoGood = 4
    }

    enum WinTrustDataStateAction : UInt32
    {
        Ignore = 0,
        Verify = 1,
        Close = 2,
        AutoCache = 3,
        AutoCacheFlush = 4
    }

    enum WinTrustDataRevocationChecks : UInt32
    {
        None = 0,
        WholeChain = 1
    }
}
