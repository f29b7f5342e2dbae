namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// One SMART attribute line of a drive, as DiskCheckUtils parses it from the tool's output.
    /// </summary>
    public class SmartDiskAttributes
    {
        public int Index { get; set; }
        public string DriveSerialNumber { get; set; }
        public string DriveModel { get; set; }
        public string DriveFirmwareRevision { get; set; }
        public string DriveType { get; set; }
        public string InterfaceType { get; set; }
        public int AttributeID { get; set; }
        public string AttributeDescription { get; set; }
        public string AttributeFlags { get; set; }
        public string AttributeDecodedFlags { get; set; }
        /// <summary>
        /// Ints default to 0, so a column the parser never sets reads back as 0 rather than as
        /// missing.
        /// </summary>
        public int AttributeNormal { get; set; }
        public int AttributeWorst { get; set; }
        public int AttributeWarranty { get; set; }
        public int AttributeRawHi { get; set; }
        public int AttributeRawLo { get; set; }
        public string AttributeStatus { get; set; }
    }
}
