/*
 * Enumerates error kinds for external application messages: connection and authorization failures,
 * dataclass and JSON validation errors, and consent and quota errors.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages
{
    /// <summary>
    /// No explicit values and no EnumMember strings: ApplicationIsNotConnected is 0 and
    /// GenericError is 18, so adding a member anywhere but the end shifts the numbers after it.
    /// </summary>
    public enum ExternalAppsErrorTypeEnum
    {
        ApplicationIsNotConnected,
        ApplicationAlreadyConnectedInOtherPipe,
        ApplicationPipeNotMatch,
        ApplicationIsNotAuthorizedToConnect,
        DataclassIsNotAuthorizedForThisApplication,
        InvalidDataclassRegistration,
        MalformedDataclass,
        MalformedJson,
        ErrorIODataclassRegistration,
        InvalidDatetimeFormat,
        DateTimeFieldIsRequired,
        UnregisteredDataclass,
        DataclassNotFollowRegisteredFormat,
        NotRightAccessToWrite,
        MalformedOrUnknownMessage,
        UnableToSetConsentForManagedDevice,
        QuotaExceeded,
        BadConsent,
        GenericError
    }
}
