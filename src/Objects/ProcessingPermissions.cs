/*
 * Records the marketing, support and product-enhancement choices as ProcessingPermissionsEnum
 * values and converts them to JSON and to a bit mask. The private string properties are the data
 * contract members: on write each turns its enum into its name, and on read it parses the name
 * back case-insensitively. The public enum properties carry the values in code, and AllRejected
 * and AnyAccepted summarize all three.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using System.Runtime.Serialization;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    [DataContract]
    public class ProcessingPermissions
    {
        /// <summary>
        /// An unrecognized or null name makes Enum.Parse throw, so such JSON cannot be read into
        /// this type.
        /// </summary>
        [DataMember(Name = "marketing")]
        private String MarketingString
        {
            get { return Enum.GetName(typeof(ProcessingPermissionsEnum), Marketing); }
            set { Marketing = (ProcessingPermissionsEnum)Enum.Parse(typeof(ProcessingPermissionsEnum), value, true); }
        }
        [DataMember(Name = "support")]
        private String SupportString
        {
            get { return Enum.GetName(typeof(ProcessingPermissionsEnum), Support); }
            set { Support = (ProcessingPermissionsEnum)Enum.Parse(typeof(ProcessingPermissionsEnum), value, true); }
        }
        [DataMember(Name = "product_enhancement")]
        private String ProductEnhancementString
        {
            get { return Enum.GetName(typeof(ProcessingPermissionsEnum), ProductEnhancement); }
            set { ProductEnhancement = (ProcessingPermissionsEnum)Enum.Parse(typeof(ProcessingPermissionsEnum), value, true); }
        }

        public ProcessingPermissionsEnum Marketing { get; set; }

        public ProcessingPermissionsEnum Support { get; set; }

        public ProcessingPermissionsEnum ProductEnhancement { get; set; }

        /// <summary>
        /// All three start as Unknown until a choice is recorded.
        /// </summary>
        public ProcessingPermissions()
        {
            Marketing = ProcessingPermissionsEnum.Unknown;
            Support = ProcessingPermissionsEnum.Unknown;
            ProductEnhancement = ProcessingPermissionsEnum.Unknown;
        }

        public ProcessingPermissions(ProcessingPermissionsEnum allValues)
        {
            Marketing = allValues;
            Support = allValues;
            ProductEnhancement = allValues;
        }

        public static ProcessingPermissions FromJson(string input)
        {
            return JsonHelper.GetObject<ProcessingPermissions>(input);
        }

        public string ToJson()
        {
            return JsonHelper.GetJson(this);
        }

        /// <summary>
        /// Each accepted choice sets one bit: marketing 1, support 2, product enhancement 4. For
        /// example, accepted support and enhancement with rejected marketing gives 6. Unknown and
        /// Rejected both count as 0.
        /// </summary>
        public uint GetBits()
        {
            return (uint)((Marketing == ProcessingPermissionsEnum.Accepted ? 0x01 : 0x00) | (Support == ProcessingPermissionsEnum.Accepted ? 0x2 : 0x00) | (ProductEnhancement == ProcessingPermissionsEnum.Accepted ? 0x04 : 0x00));
        }

        /// <summary>
        /// Unknown counts as neither rejected nor accepted, so a new default instance returns false
        /// from both AllRejected and AnyAccepted.
        /// </summary>
        public bool AllRejected()
        {
            return Marketing == ProcessingPermissionsEnum.Rejected && ProductEnhancement == ProcessingPermissionsEnum.Rejected && Support == ProcessingPermissionsEnum.Rejected;
        }

        public bool AnyAccepted()
        {
            return Marketing == ProcessingPermissionsEnum.Accepted || ProductEnhancement == ProcessingPermissionsEnum.Accepted || Support == ProcessingPermissionsEnum.Accepted;
        }
    }
}
