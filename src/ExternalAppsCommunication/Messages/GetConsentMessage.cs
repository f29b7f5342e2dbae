/*
 * Request that answers with the stored consent record.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages.Interface;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages
{
    public class GetConsentMessage : AbstractExternaAppMessage, IExternalAppMessage
    {
        public GetConsentMessage(string pExternalAppId)
        {
            this.ExternalAppId = pExternalAppId;
        }

        /// <summary>
        /// The record is loaded anew on each call, so each reply reflects the stored state at that
        /// moment.
        /// </summary>
        public AbstractExternaAppMessage ProcessMessage()
        {
            var consent = ConsentRecord.Load();
            return new ExternalAppConsentRecord(this.ExternalAppId, consent);
        }

        public override string ToString()
        {
            return string.Format("{0}::{1}::{2}", this.ExternalAppId, ExternalAppsMessageTypeEnum.GET_CONSENT, this._messagePayload);
        }
    }

}
