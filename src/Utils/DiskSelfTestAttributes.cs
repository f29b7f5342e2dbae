namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// One self-test log entry of a drive, as EtdSmartCmdUtils parses it from the tool's output.
    /// </summary>
    public class DiskSelfTestAttributes
    {
        public int Index { get; set; }
        public string DriveSerialNumber { get; set; }
        public string DriveModel { get; set; }
        public string DriveFirmwareRevision { get; set; }
        public string DriveType { get; set; }
        public int TestType { get; set; }
        public long PowerOnHour { get; set; }
        public long Checkpoint { get; set; }
        public long FailLba { get; set; }
        public int Status { get; set; }
        public int Percent { get; set; }
        public string StatusDescription { get; set; }
    }
}
