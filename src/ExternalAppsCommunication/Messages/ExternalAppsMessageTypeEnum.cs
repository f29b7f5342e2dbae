/*
 * Enumerates the message kinds exchanged with external applications, implicitly numbered from ACK
 * as 0 to PRIVACY_DOCUMENTS as 10.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages
{
    public enum ExternalAppsMessageTypeEnum
    {
        ACK,
        CONNECT_APP,
        REGISTER_DATACLASS,
        SUCCESS,
        COLLECT_DATACLASS,
        ERROR,
        GET_CONSENT,
        SET_CONSENT,
        CONSENT_RECORD,
        GET_PRIVACY_DOCUMENTS,
        PRIVACY_DOCUMENTS
    }
}
