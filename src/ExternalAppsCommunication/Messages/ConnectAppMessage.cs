/*
 * Connect message from an external app. It only stores the app id and payload and formats them as
 * id::CONNECT_APP::payload; the factory always builds it with an empty payload.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages.Interface;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages
{
    public class ConnectAppMessage : AbstractExternaAppMessage, IExternalAppSystemMessage
    {
        public ConnectAppMessage(string pExternalAppId, string pPayload)
        {
            ExternalAppId = pExternalAppId;
            _messagePayload = pPayload;
        }

        public override string ToString()
        {
            return string.Format("{0}::{1}::{2}", ExternalAppId, ExternalAppsMessageTypeEnum.CONNECT_APP, _messagePayload);
        }
    }
}
