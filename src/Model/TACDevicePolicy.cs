/*
 * Policy result record exchanged as JSON. Enums are written by name, and dates use the
 * yyyyMMddTHHmmss format through TouchpointAnalyticsClientDateTimeConverter. The three expiry
 * dates are nullable, so they stay null when absent. DateTime defaults to the local time at
 * construction. Equality and hashing cover the policy fields but not Operation, AppName or any
 * date, so the same policy outcome recorded at two moments compares equal.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums.DevicePolicyEnums;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    public class TACDevicePolicy : TACDevicePolicyHelper
    {
        #region Json parameters
        /// <summary>
        /// Defaults to None until the JSON supplies a value.
        /// </summary>
        [JsonProperty("Policy")]
        [JsonConverter(typeof(StringEnumConverter))]
        public PolicyEnum Policy { get; set; } = PolicyEnum.None;

        /// <summary>
        /// Operation is excluded from Equals and GetHashCode.
        /// </summary>
        [JsonProperty("Operation")]
        [JsonConverter(typeof(StringEnumConverter))]
        public OperationEnum Operation { get; set; }

        [JsonProperty("Action")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ActionEnum Action { get; set; }

        [JsonProperty("ActionStatus")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ActionStatusEnum ActionStatus { get; set; }

        [JsonProperty("Method")]
        [JsonConverter(typeof(StringEnumConverter))]
        public MethodEnum Method { get; set; }

        /// <summary>
        /// AppName is also left out of equality.
        /// </summary>
        [JsonProperty("AppName")]
        public string AppName { get; set; } = "TA-Client";

        /// <summary>
        /// Current Value (By default will take NA)
        /// </summary>
        [JsonProperty("CurrentValue")]
        public string CurrentValue { get; set; } = "NA";

        /// <summary>
        /// Expected Policy (By default will take NA)
        /// </summary>
        [JsonProperty("PolicyValue")]
        public string PolicyValue { get; set; } = "NA";

        /// <summary>
        /// PolicyStatus result
        /// </summary>
        [JsonProperty("PolicyStatus")]
        [JsonConverter(typeof(StringEnumConverter))]

        public PolicyStatusEnum PolicyStatus { get; set; }

        /// <summary>
        /// PreExpirationDate Date and Time
        /// </summary>
        [JsonProperty("PolicyPreExpDate")]
        [JsonConverter(typeof(TouchpointAnalyticsClientDateTimeConverter), "yyyyMMddTHHmmss")]
        public DateTime? PolicyPreExpDate { get; set; }

        /// <summary>
        /// Expiration Date and Time
        /// </summary>
        [JsonProperty("PolicyExpDate")]
        [JsonConverter(typeof(TouchpointAnalyticsClientDateTimeConverter), "yyyyMMddTHHmmss")]
        public DateTime? PolicyExpDate { get; set; }

        /// <summary>
        ///  GracePeriod Date and Time
        /// </summary>
        [JsonProperty("PolicyGraceExpDate")]
        [JsonConverter(typeof(TouchpointAnalyticsClientDateTimeConverter), "yyyyMMddTHHmmss")]
        public DateTime? PolicyGraceExpDate { get; set; }

        /// <summary>
        /// PolicyErrorCode to support ErrorPowershell
        /// </summary>
        [JsonProperty("PolicyErrorCode")]
        public long PolicyErrorCode { get; set; }

        /// <summary>
        /// PolicyErrorMsg to support ErrorPowershell
        /// </summary>
        [JsonProperty("PolicyErrorMsg")]
        [JsonConverter(typeof(StringEnumConverter))]
        public PolicyErrorStatusEnum PolicyErrorMsg { get; set; }

        /// <summary>
        /// Date Time
        /// </summary>
        [JsonProperty("DateTime")]
        [JsonConverter(typeof(TouchpointAnalyticsClientDateTimeConverter), "yyyyMMddTHHmmss")]
        public DateTime DateTime { get; set; } = DateTime.Now;
        #endregion

        #region Construction and Dispiosition

        public override int GetHashCode()
        {
            // Combines fields with the common multiply by 397 then XOR pattern so each field
            // shifts the result. It hashes only the fields Equals compares, so equal objects hash
            // alike.
            return (((((((Policy.GetHashCode() * 397 ^ Action.GetHashCode()) * 397 ^ ActionStatus.GetHashCode()) * 397 ^ Method.GetHashCode()) * 397 ^ (CurrentValue != null ? CurrentValue.GetHashCode() : 0)) * 397 ^ (PolicyValue != null ? PolicyValue.GetHashCode() : 0)) * 397 ^ PolicyStatus.GetHashCode()) * 397 ^ PolicyErrorCode.GetHashCode()) * 397 ^ PolicyErrorMsg.GetHashCode();
        }

        /// <summary>
        /// For example, two records that differ only in DateTime and AppName return true. Strings
        /// are compared by value, and two nulls count as equal.
        /// </summary>
        protected bool Equals(TACDevicePolicy obj)
        {
            return obj != null && CurrentValue == obj.CurrentValue && PolicyValue == obj.PolicyValue && PolicyStatus == obj.PolicyStatus && PolicyErrorMsg == obj.PolicyErrorMsg && PolicyErrorCode == obj.PolicyErrorCode && Policy == obj.Policy && Method == obj.Method && ActionStatus == obj.ActionStatus && Action == obj.Action;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // An exact type check means a derived instance never equals a base instance with the
            // same values. This keeps equality symmetric.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((TACDevicePolicy)obj);
        }
        #endregion
    }
}
