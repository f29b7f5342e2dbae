/*
 * Gives each policy operation outcome a fixed integer from 0 to 4 and a spaced, readable string
 * for serialization.
 */
using System.Runtime.Serialization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Enums.DevicePolicyEnums
{
    public enum PolicyErrorStatusEnum
    {
        /// <summary>
        /// Zero is success, so a default-initialised field of this enum reads as
        /// OperationSuccessful.
        /// </summary>
        [EnumMember(Value = "Operation Successful")]
        OperationSuccessful = 0,

        [EnumMember(Value = "Amazon Kinesis Exception")]
        AmazonKinesisException = 1,

        [EnumMember(Value = "Retrieve Remote Content Exception")]
        RetrieveRemoteContentException = 2,

        [EnumMember(Value = "Kinesis Direct Put Record Exception")]
        KinesisDirectPutRecordException = 3,

        [EnumMember(Value = "No Internet Available")]
        NoInternetAvailable = 4
    }
}
