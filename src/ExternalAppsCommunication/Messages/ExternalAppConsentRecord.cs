/*
 * Reply message that carries a consent record converted with its ToJson method.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages.Interface;

using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages
{
    public class ExternalAppConsentRecord : AbstractExternaAppMessage, IExternalAppSystemMessage
    {
        public ExternalAppConsentRecord(string pAppId, ConsentRecord consentRecord)
        {
            this.ExternalAppId = pAppId;

            this._messagePayload = CreateResultPayload(consentRecord);
        }

        public override string ToString()
        {
            // The wire text is the app id, the type name and the payload, joined by "::". The enum
            // value prints as its name, e.g. "appA::CONSENT_RECORD::{...}".
            return string.Format("{0}::{1}::{2}", this.ExternalAppId, ExternalAppsMessageTypeEnum.CONSENT_RECORD, this._messagePayload);
        }

        private string CreateResultPayload(ConsentRecord consentRecord)
        {
            return consentRecord.ToJson();
        }
    }

}
