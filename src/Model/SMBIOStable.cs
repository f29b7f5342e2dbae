/*
 * Holds one table record: a type byte, a length byte, a 16-bit handle, formatted and unformatted
 * byte sections, and a string list.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    public class SMBIOStable
    {
        public byte m_bTableType;
        public byte m_bFormattedSectionLength;
        public short m_wHandle;
        public byte[] p_bFormattedSection;
        public byte[] p_bUnformattedSection;
        public string[] p_sStrings;

        /// <summary>
        /// All three arrays start empty, so they aren't null before they are filled.
        /// </summary>
        public SMBIOStable()
        {

            p_bFormattedSection = new byte[0];
            p_bUnformattedSection = new byte[0];
            p_sStrings = new string[0];
        }
    }

}
