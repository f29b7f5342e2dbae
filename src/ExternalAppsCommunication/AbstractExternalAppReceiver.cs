using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Management;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages.Interface;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication
{
    /// <summary>
    /// Represents the basics of a receiver of the External Application Communication framework of the Analytics Portal.
    /// </summary>
    public abstract class AbstractExternalAppReceiver : IDisposable
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (AbstractExternalAppReceiver));

        public abstract bool Start();
        public abstract bool Stop();

        /// <summary>
        /// Authorization decides by app ID and connection. Success replies with an ack and failure
        /// with a not-authorized error; either way the caller receives a message to send back.
        /// </summary>
        protected AbstractExternaAppMessage ConnectApp(AbstractConnectionService pAbstractConnectionService,
            ConnectAppMessage pMessage)
        {
            LOG.Debug("Received request to connect external App ID " + pMessage.ExternalAppId +
                      " through " + pAbstractConnectionService.ToString());
            AbstractExternaAppMessage message = null;
            if (ExternalAppAuthorizationManager.Instance().ConnectApp(pMessage.ExternalAppId, pAbstractConnectionService))
            {
                // Application was successfully connected
                message = new ExternalAppAckMessage(pMessage.ExternalAppId);
                LOG.Warn("External App ID " + pMessage.ExternalAppId + " successfully connected");
            }
            else
            {
                // Could not connect the application
                message = new ExternalAppErrorMessage(pMessage.ExternalAppId,
                    ExternalAppsErrorTypeEnum.ApplicationIsNotAuthorizedToConnect);
                LOG.Warn("External App ID " + pMessage.ExternalAppId + " failed to connect");
            }
            return message;
        }

        /// <summary>
        /// Releases the app's binding so that the same app can connect again later through another
        /// connection.
        /// </summary>
        protected virtual void OnDisconnectedEvent(AbstractConnectionService pConnectionService)
        {
            if (ExternalAppAuthorizationManager.Instance().IsConnected(pConnectionService))
            {
                ExternalAppAuthorizationManager.Instance().DisconnectApp(pConnectionService);
            }
            LOG.Warn("Client disconnected " + pConnectionService.ToString());
        }

        protected void OnConnectedEvent(AbstractConnectionService pConnectionService)
        {
            LOG.Debug("Client connected " + pConnectionService.ToString() + " ");
        }

        /// <summary>
        /// Every incoming text produces an answer string, including errors. The rules are: a
        /// connect request on an unbound connection goes to ConnectApp. A connect request on a
        /// bound connection is rejected. Other messages are processed only when their app ID
        /// matches the one bound to this connection.
        /// </summary>
        protected virtual string OnMessageReceived(AbstractConnectionService pConnectionService, string pMessage)
        {
            AbstractExternaAppMessage answerMessage = null;

            // The raw message is logged at Warn so that it appears in the audit trail.
            LOG.Warn("[Audit] Message Received: " + pMessage);

            // Simple case when we already know the application is not connected and is trying to connect
            AbstractExternaAppMessage appMsg = ExternalAppMessageFactory.Instance().GetMessageInstance(pMessage);
            if (appMsg != null)
            {
                if (!ExternalAppAuthorizationManager.Instance().IsConnected(pConnectionService) && appMsg is
                    ConnectAppMessage)
                    // External Application is not connected, let's try to connect it
                {
                    answerMessage = ConnectApp(pConnectionService, appMsg as ConnectAppMessage);
                }
                else if (ExternalAppAuthorizationManager.Instance().IsConnected(pConnectionService) && appMsg is ConnectAppMessage)
                    // External Application is already connected in another instance
                {
                    answerMessage =
                        new ExternalAppErrorMessage(appMsg.ExternalAppId,
                            ExternalAppsErrorTypeEnum.ApplicationAlreadyConnectedInOtherPipe);
                }
                else if (ExternalAppAuthorizationManager.Instance().IsConnected(pConnectionService) && appMsg is IExternalAppMessage)
                {
                    if (ExternalAppAuthorizationManager.Instance().GetAppId(pConnectionService) == appMsg.ExternalAppId)
                    {
                        // All is good, let's process the message. Some will generate answers others not.
                        answerMessage = (appMsg as IExternalAppMessage).ProcessMessage();
                    }
                    else
                    {
                        // The external App trying to send the message must be the same that connected with this pipe.
                        answerMessage = new ExternalAppErrorMessage(appMsg.ExternalAppId,
                            ExternalAppsErrorTypeEnum.ApplicationPipeNotMatch);
                    }
                }
                else
                {
                    // appMsg was a success at serialization, but it was not handled by either previous conditions
                    answerMessage = new ExternalAppErrorMessage(appMsg.ExternalAppId,
                        ExternalAppsErrorTypeEnum.ApplicationIsNotConnected);
                }
            }
                // appMsg was null because serialization failed or an external message was not reported in the factory
            else
            {
                // When no app is bound to the connection, the error goes out with the ID
                // "unknown".
                var externalAppId = "unknown";
                LOG.Warn("Malformed or unknown message. Sending Error as answer");
                if (ExternalAppAuthorizationManager.Instance().IsConnected(pConnectionService))
                {
                    externalAppId = ExternalAppAuthorizationManager.Instance().GetAppId(pConnectionService);
                }
                answerMessage = new ExternalAppErrorMessage(externalAppId,
                    ExternalAppsErrorTypeEnum.MalformedOrUnknownMessage);
            }

            LOG.Debug("Answer to client " + answerMessage.ToString());
            return answerMessage.ToString();
        }

        public abstract void Dispose();

    }
}
