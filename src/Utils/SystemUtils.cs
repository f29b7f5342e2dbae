/*
 * Reads the device's born-on date from the registry. It tries a yyyyMMdd text value under the
 * vendor key first and falls back to a binary value whose 16-bit fields give year, month and day.
 * Either path yields null when the value is missing or unusable. Also exposes whether the OS is
 * 64-bit.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class SystemUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SystemUtils));

        public static DateTime? ReadBornOnDate()
        {
            DateTime? bodDateTime = null;

            string rawBod = ReadBodFromHpsaRegistryEntry();
            if (rawBod != null)
            {
                try
                {
                    bodDateTime = TimeUtils.ParseDateTime(rawBod, "yyyyMMdd");
                    // A null result or a parse exception both fall through to the binary entry.
                    if (bodDateTime != null)
                        return bodDateTime;
                }
                catch (Exception e)
                {
                }
            }

            return ReadBodFromWin8RegistryEntry();
        }

        private static string ReadBodFromHpsaRegistryEntry()
        {
            return RegistryUtils.ReadValue(Registry.LocalMachine,
                TouchpointAnalyticsClientConstants.VelvitoCalmelixRegistryPath +
                "\\HPActiveSupport\\HPSF\\Warranty",
                "Born_On_Date");

        }


        private static DateTime? ReadBodFromWin8RegistryEntry()
        {
            DateTime? bodDateTime = null;

            try
            {
                // When the value is absent, GetValue returns its third argument, which is not a
                // byte array, so the cast throws and null is returned.
                var regEntry = (byte[])Registry.GetValue(Registry.LocalMachine +
                                                         "\\Software\\Microsoft\\Windows\\CurrentVersion\\OOBE\\Stats",
                    "EndTimeStamp", RegistryValueKind.Binary);

                var year = new byte[] { regEntry[0], regEntry[1] };
                // Bytes 2 and 3 hold the month; bytes 4 and 5, the day of week, are skipped.
                var month = new byte[] { regEntry[2], regEntry[3] };
                var day = new byte[] { regEntry[6], regEntry[7] };

                // BitConverter reads each field in host byte order, so on little-endian Windows
                // the bytes 0xD0, 0x07 give 2000.
                var bodDay = BitConverter.ToUInt16(day, 0);
                var bodMonth = BitConverter.ToUInt16(month, 0);
                var bodYear = BitConverter.ToUInt16(year, 0);

                // A zero or out-of-range month or day makes the constructor throw, and the method
                // returns null.
                bodDateTime = new DateTime(bodYear, bodMonth, bodDay); 
            }
            catch (Exception e)
            {
            }
            return bodDateTime;
        }

        public static bool Is64BitOperatingSystem
        {
            get { return Environment.Is64BitOperatingSystem; }
        }
    }
}
