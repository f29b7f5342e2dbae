/*
 * Field positions in the SMBIOS System Information structure; the 16-byte UUID starts at 8, so
 * WakeUptype comes next at 24.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    public enum SystemInformation
    {
        Manufacturer = 4,
        ProductName = 5,
        Version = 6,
        SerialNumber = 7,
        UUID = 8,
        WakeUptype = 24,
        SKUNumber = 25,
        Family = 26

    }
}
