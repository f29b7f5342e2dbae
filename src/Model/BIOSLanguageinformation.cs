/*
 * Field positions in the SMBIOS BIOS Language Information structure; CurrentLanguage at 21 follows
 * the 15 reserved bytes that span positions 6 to 20.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    public enum BIOSLanguageinformation
    {
        AvailableLanguages = 4,
        LanguageFormat = 5,
        CurrentLanguage = 21,
    }
}
