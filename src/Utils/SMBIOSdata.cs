using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Reads the raw SMBIOS data the firmware exposes and returns string fields of its structures,
    /// e.g. GetSMBIOSPropertyInfo(1, 7) is SystemInformation.SerialNumber. The data is read once
    /// per instance, on the first query.
    /// </summary>
    public class SMBIOSdata
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SMBIOSdata));

        /// <summary>
        /// 'RSMB', the raw SMBIOS firmware table provider, as GetSystemFirmwareTable expects it.
        /// </summary>
        private const uint RSMB_PROVIDER_SIGNATURE = 0x52534D42;

        /// <summary>
        /// RawSMBIOSData header before the structures: calling method, major and minor version and
        /// DMI revision (one byte each), then the length of the structure table (four bytes).
        /// </summary>
        private const int RAW_HEADER_SIZE = 8;
        private const int RAW_TABLE_LENGTH_OFFSET = 4;

        /// <summary>
        /// Every structure starts with type (1 byte), length of its formatted section (1 byte) and
        /// handle (2 bytes); the length counts these four bytes.
        /// </summary>
        private const int STRUCTURE_HEADER_SIZE = 4;

        private const byte END_OF_TABLE_TYPE = 127;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(uint firmwareTableProviderSignature, uint firmwareTableID,
            [Out] byte[] firmwareTableBuffer, uint bufferSize);

        private byte[] _rawSmbiosData;
        private List<SMBIOStable> _tables;

        public SMBIOSdata()
        {
        }

        /// <summary>
        /// Works on raw data already read, in the layout GetSystemFirmwareTable('RSMB') returns.
        /// </summary>
        internal SMBIOSdata(byte[] rawSmbiosData)
        {
            _rawSmbiosData = rawSmbiosData;
        }

        /// <summary>
        /// Text of the string field at the offset of the first structure of the type, or an empty
        /// string when the data cannot be read, the structure is absent or the field holds no
        /// string. The offset must name a string field (one whose byte is a string number).
        /// </summary>
        public string GetSMBIOSPropertyInfo(int type, int offset)
        {
            string fieldName = FieldName(type, offset);
            try
            {
                if (_tables == null)
                {
                    _tables = ParseTables(_rawSmbiosData ?? ReadRawSMBIOSData());
                }

                SMBIOStable table = _tables.FirstOrDefault(item => item.m_bTableType == type);
                if (table == null)
                {
                    LOG.Warn(string.Format("No SMBIOS structure for {0} found.", fieldName));
                    return string.Empty;
                }

                if (offset < STRUCTURE_HEADER_SIZE || offset >= table.p_bFormattedSection.Length)
                {
                    LOG.Warn(string.Format("SMBIOS field {0} is outside the structure of {1} bytes.", fieldName, table.p_bFormattedSection.Length));
                    return string.Empty;
                }

                // String fields hold a 1-based number into the strings after the formatted
                // section; 0 means the field has no string.
                int stringNumber = table.p_bFormattedSection[offset];
                if (stringNumber == 0 || stringNumber > table.p_sStrings.Length)
                {
                    LOG.Warn(string.Format("SMBIOS field {0} has no string (string number {1}).", fieldName, stringNumber));
                    return string.Empty;
                }

                return table.p_sStrings[stringNumber - 1];
            }
            catch (Exception ex)
            {
                LOG.Warn(string.Format("Unable to read SMBIOS field {0}. Error {1}", fieldName, ex.Message));
                return string.Empty;
            }
        }

        private static byte[] ReadRawSMBIOSData()
        {
            // The first call, without a buffer, returns the size needed.
            uint size = GetSystemFirmwareTable(RSMB_PROVIDER_SIGNATURE, 0, null, 0);
            if (size == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            byte[] buffer = new byte[size];
            uint read = GetSystemFirmwareTable(RSMB_PROVIDER_SIGNATURE, 0, buffer, size);
            if (read == 0 || read > size)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return buffer;
        }

        /// <summary>
        /// Splits the structure table into its structures, up to the end-of-table structure or the
        /// table length; a structure that runs past the data ends the parse.
        /// </summary>
        private static List<SMBIOStable> ParseTables(byte[] rawSmbiosData)
        {
            List<SMBIOStable> tables = new List<SMBIOStable>();
            if (rawSmbiosData == null || rawSmbiosData.Length < RAW_HEADER_SIZE)
            {
                return tables;
            }

            long tableLength = BitConverter.ToUInt32(rawSmbiosData, RAW_TABLE_LENGTH_OFFSET);
            int end = (int)Math.Min(rawSmbiosData.Length, RAW_HEADER_SIZE + tableLength);
            int index = RAW_HEADER_SIZE;

            while (index + STRUCTURE_HEADER_SIZE <= end)
            {
                byte length = rawSmbiosData[index + 1];
                if (length < STRUCTURE_HEADER_SIZE || index + length > end)
                {
                    LOG.Warn(string.Format("Malformed SMBIOS structure at byte {0}, parse stopped.", index));
                    break;
                }

                SMBIOStable table = new SMBIOStable
                {
                    m_bTableType = rawSmbiosData[index],
                    m_bFormattedSectionLength = length,
                    m_wHandle = BitConverter.ToInt16(rawSmbiosData, index + 2),
                    p_bFormattedSection = new byte[length]
                };
                Array.Copy(rawSmbiosData, index, table.p_bFormattedSection, 0, length);

                // The strings follow the formatted section, each ended by a NUL, and the set ends
                // with a second NUL ("00 00" alone when there are none).
                int stringsStart = index + length;
                int stringsEnd = stringsStart;
                while (stringsEnd + 1 < end && !(rawSmbiosData[stringsEnd] == 0 && rawSmbiosData[stringsEnd + 1] == 0))
                {
                    stringsEnd++;
                }

                int unformattedLength = Math.Min(stringsEnd + 2, end) - stringsStart;
                table.p_bUnformattedSection = new byte[Math.Max(unformattedLength, 0)];
                Array.Copy(rawSmbiosData, stringsStart, table.p_bUnformattedSection, 0, table.p_bUnformattedSection.Length);
                table.p_sStrings = ReadStrings(rawSmbiosData, stringsStart, stringsEnd);

                tables.Add(table);
                if (table.m_bTableType == END_OF_TABLE_TYPE)
                {
                    break;
                }
                index = stringsEnd + 2;
            }

            return tables;
        }

        /// <summary>
        /// The strings between start and end (the NUL that ends the last one), split on NUL.
        /// </summary>
        private static string[] ReadStrings(byte[] rawSmbiosData, int start, int end)
        {
            List<string> strings = new List<string>();
            int stringStart = start;
            for (int i = start; i <= end; i++)
            {
                bool terminator = i < rawSmbiosData.Length && rawSmbiosData[i] == 0;
                if (i == end || terminator)
                {
                    if (i > stringStart)
                    {
                        // The ending NUL is passed along, so ConvertASCIIToString strips it and
                        // trims the padding around the text.
                        ushort[] characters = new ushort[i - stringStart + (terminator ? 1 : 0)];
                        Array.Copy(rawSmbiosData, stringStart, characters, 0, characters.Length);
                        strings.Add(StringUtils.ConvertASCIIToString(characters));
                    }
                    stringStart = i + 1;
                }
            }
            return strings.ToArray();
        }

        /// <summary>
        /// Name for the logs, e.g. "SystemInformation.SerialNumber" for type 1 and offset 7.
        /// </summary>
        private static string FieldName(int type, int offset)
        {
            if (!Enum.IsDefined(typeof(SMBIOSRawTable), type))
            {
                return string.Format("type {0} offset {1}", type, offset);
            }

            SMBIOSRawTable table = (SMBIOSRawTable)type;
            Type fieldEnum = null;
            switch (table)
            {
                case SMBIOSRawTable.BIOS:
                    fieldEnum = typeof(BIOS);
                    break;
                case SMBIOSRawTable.SystemInformation:
                    fieldEnum = typeof(SystemInformation);
                    break;
                case SMBIOSRawTable.Processor:
                    fieldEnum = typeof(Processor);
                    break;
                case SMBIOSRawTable.BIOSLanguageinformation:
                    fieldEnum = typeof(BIOSLanguageinformation);
                    break;
            }

            string field = fieldEnum != null && Enum.IsDefined(fieldEnum, offset) ? Enum.GetName(fieldEnum, offset) : "offset " + offset;
            return table + "." + field;
        }
    }
}
