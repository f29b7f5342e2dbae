/*
 * Lists policy lifecycle states with implicit values, Inactive being 0 and NA being 5, so
 * inserting a member renumbers every member after it.
 */
using System.Runtime.Serialization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Enums.DevicePolicyEnums
{
    public enum PolicyStatusEnum
    {
        [EnumMember(Value = "Inactive")]
        Inactive,

        [EnumMember(Value = "Active")]
        Active,

        /// <summary>
        /// Serialized as "Pre-Expiry" with a hyphen; GraceExpired below is serialized as "Grace
        /// Expired" with a space.
        /// </summary>
        [EnumMember(Value = "Pre-Expiry")]
        PreExpiry,

        [EnumMember(Value = "Expired")]
        Expired,

        [EnumMember(Value = "Grace Expired")]
        GraceExpired,

        [EnumMember(Value = "NA")]
        NA
    }
}
