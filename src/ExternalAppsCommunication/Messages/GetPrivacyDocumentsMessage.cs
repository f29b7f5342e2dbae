/*
 * Request whose handling replies with the privacy documents.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages.Interface;
using System.Windows;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages
{
    public class GetPrivacyDocumentsMessage : AbstractExternaAppMessage, IExternalAppMessage
    {
        public GetPrivacyDocumentsMessage(string pExternalAppId)
        {
            this.ExternalAppId = pExternalAppId;
        }

        /// <summary>
        /// No request payload is read. The reply builds its own document content.
        /// </summary>
        public AbstractExternaAppMessage ProcessMessage()
        {
            return new ExternalAppPrivacyDocuments(this.ExternalAppId);
        }

        public override string ToString()
        {
            return string.Format("{0}::{1}::{2}", this.ExternalAppId, ExternalAppsMessageTypeEnum.GET_PRIVACY_DOCUMENTS, this._messagePayload);
        }
    }
}
