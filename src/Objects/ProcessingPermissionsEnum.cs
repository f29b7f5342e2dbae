/*
 * Processing permission states; Unknown is 0, so an unset value reads as Unknown rather than
 * Rejected or Accepted.
 */
using System.Runtime.Serialization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// With DataContract on the enum, DataContractSerializer serializes only members marked
    /// EnumMember, and all three members here are marked.
    /// </summary>
    [DataContract]
    public enum ProcessingPermissionsEnum
    {
        [EnumMember(Value = "Unknown")]
        Unknown,

        [EnumMember(Value = "Rejected")]
        Rejected,

        [EnumMember(Value = "Accepted")]
        Accepted      
    }
}
