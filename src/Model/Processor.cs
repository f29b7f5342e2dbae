namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    /// <summary>
    ///
    /// Processor Information Reference
    /// http://www.dmtf.org/sites/default/files/standards/documents/DSP0134_2.7.1.pdf
    /// PDF page 53
    /// 
    /// </summary>
    public enum Processor
    {
        /// <summary>
        /// Byte offsets inside the SMBIOS type 4 structure. SocketDesignation at offset 4 is a
        /// string number, and the other fields are raw values.
        /// </summary>
        SocketDesignation = 4,
        Type = 5,
        Family = 6,
        Voltage = 17,
        Upgrade = 25
    }
}
