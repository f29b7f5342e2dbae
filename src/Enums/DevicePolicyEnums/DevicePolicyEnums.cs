/*
 * Enums for a device policy action's stage, its outcome and how it was applied. Each EnumMember
 * value sets the string a member serializes to under data contract serialization, which here
 * matches the member's name.
 */
using System.Runtime.Serialization;


namespace IXVEVO.TouchpointAnalyticsClient.Commons.Enums.DevicePolicyEnums
{
    public enum ActionEnum
    {
        [EnumMember(Value = "Initiated")]
        Initiated = 0,

        [EnumMember(Value = "Completed")]
        Completed = 1
    }
    public enum ActionStatusEnum
    {
        [EnumMember(Value = "Failure")]
        Failure = 0,

        [EnumMember(Value = "Success")]
        Success = 1
    }
    public enum MethodEnum
    {
        [EnumMember(Value = "None")]
        None = 0,

        [EnumMember(Value = "Registry")]
        Registry = 1,

        [EnumMember(Value = "GPO")]
        GPO = 2,

        [EnumMember(Value = "Batch")]
        Batch = 3,

        [EnumMember(Value = "Unknown")]
        Unknown = 4,

        [EnumMember(Value = "IE")]
        IE = 5
    }
}
