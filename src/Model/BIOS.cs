namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    /// <summary>
    ///
    ///
    ///  BIOS Characteristics.
    ///  Reference:
    ///  http://www.dmtf.org/sites/default/files/standards/documents/DSP0134_2.7.1.pdf
    ///  PDF Page 39
    /// </summary>
    public enum BIOS
    {
        Vendor = 4,
        BIOSVersion = 5,
        BIOSReleasedate = 8
    }
}
