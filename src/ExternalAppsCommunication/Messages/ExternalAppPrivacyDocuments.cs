/*
 * Reply message that carries privacy documents converted with their ToJson method.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages.Interface;

using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;


namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages
{
    public class ExternalAppPrivacyDocuments : AbstractExternaAppMessage, IExternalAppSystemMessage
    {
        public ExternalAppPrivacyDocuments(string pAppId)
        {
            this.ExternalAppId = pAppId;

            // A new PrivacyDocuments object is created for every reply, so its content comes from
            // its own constructor at that moment.
            PrivacyDocuments pd = new PrivacyDocuments();
            this._messagePayload = CreateResultPayload(pd);
        }

        public override string ToString()
        {
            return string.Format("{0}::{1}::{2}", this.ExternalAppId, ExternalAppsMessageTypeEnum.PRIVACY_DOCUMENTS, this._messagePayload);
        }

        /// <summary>
        /// This overload takes PrivacyDocuments and is distinct from the base's list-based
        /// CreateResultPayload.
        /// </summary>
        private string CreateResultPayload(PrivacyDocuments documents)
        {
            return documents.ToJson();
        }
    }
}
