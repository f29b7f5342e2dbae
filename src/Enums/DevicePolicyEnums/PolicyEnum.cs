/*
 * Names policy kinds. Their EnumMember strings match the member names except for the two proxy
 * variants, which gain a hyphen.
 */
using System.Runtime.Serialization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Enums.DevicePolicyEnums
{
    public enum PolicyEnum
    {
        [EnumMember(Value = "Version")]
        Version,

        /// <summary>
        /// Serializers that honour EnumMember, such as Json.NET's StringEnumConverter, write
        /// ProxyStatic as "Proxy-Static" rather than its member name.
        /// </summary>
        [EnumMember(Value = "Proxy-Static")]
        ProxyStatic,

        [EnumMember(Value = "Proxy-Dynamic")]
        ProxyDynamic,

        [EnumMember(Value = "Proxy")]
        Proxy,

        [EnumMember(Value = "None")]
        None
    }
}
