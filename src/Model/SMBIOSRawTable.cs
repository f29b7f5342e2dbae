/*
 * SMBIOS structure type numbers, each paired with the field-position enum of the same name.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    public enum SMBIOSRawTable
    {
        BIOS = 0 ,
        SystemInformation = 1,
        Processor =4,
        BIOSLanguageinformation =13
    }
}
