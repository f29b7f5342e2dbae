/*
 * Configuration state of a graphics card: driver version and date, BIOS version, multi-GPU flags,
 * ECC status and error counts, status text, and the current display mode.
 */
using System;
using System.Runtime.Serialization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.TouchpointGraphicDataModel
{
    [DataContract]
    public class GraphicsSettingsModel : GraphicsBaseModel
    {
        [DataMember]
        public string DriverVersion { get; set; } = DEFAULT_STRING_VALUE;

        /// <summary>
        /// The default is DateTime.MinValue, taken from the unassigned base field, so an unset
        /// release date is not null.
        /// </summary>
        [DataMember]
        public DateTime? DriverReleaseDate { get; set; } = DEFAULT_DATE_TIME_VALUE;

        [DataMember]
        public string BIOSVersion { get; set; } = DEFAULT_STRING_VALUE;

        [DataMember]
        public int BusId { get; set; }

        [DataMember]
        public bool NvidiaSLI { get; set; }

        [DataMember]
        public bool AMDCrossfire { get; set; }

        [DataMember]
        public int ECCStatus { get; set; }

        /// <summary>
        /// Both ECC counters start at 0 from the int constant, not null.
        /// </summary>
        [DataMember]
        public long? ECCSingleBitErrors { get; set; } = DEFAULT_INTEGER_VALUE;

        [DataMember]
        public long? ECCDoubleBitErrors { get; set; } = DEFAULT_INTEGER_VALUE;

        [DataMember]
        public string Status { get; set; } = DEFAULT_STRING_VALUE;

        [DataMember]
        public int CurrentRefreshRate { get; set; }

        [DataMember]
        public string CurrentResolution { get; set; } = DEFAULT_STRING_VALUE;

        [DataMember]
        public int ConfigError { get; set; }

        [DataMember]
        public bool UserConfig { get; set; }
    }
}
