/*
 * Lists four change kinds; each EnumMember string equals its member name, so the name and the
 * EnumMember string give the same text.
 */
using System.Runtime.Serialization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Enums.DevicePolicyEnums
{
    public enum OperationEnum
    {
        [EnumMember(Value = "Added")]
        Added,

        [EnumMember(Value = "Removed")]
        Removed,

        [EnumMember(Value = "Updated")]
        Updated,

        [EnumMember(Value = "Missing")]
        Missing
    }
}
