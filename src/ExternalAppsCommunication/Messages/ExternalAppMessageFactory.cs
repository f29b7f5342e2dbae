/*
 * Turns a raw text message of the form appId::TYPE::payload into the matching message object. One
 * lazily created instance is shared through Instance(). Input that is empty, does not split into
 * three parts, or names no known type gives null, so callers must check the result.
 */
using log4net;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages
{
    public class ExternalAppMessageFactory
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ExternalAppMessageFactory));
        private const int INDEX_APP_ID = 0;
        private const int INDEX_MESSAGE_TYPE = 1;
        private const int INDEX_PAYLOAD = 2;

        // Singleton        
        private static Lazy<ExternalAppMessageFactory> _instance = new Lazy<ExternalAppMessageFactory>(() => new ExternalAppMessageFactory());
        public static ExternalAppMessageFactory Instance()
        {
            return _instance.Value;
        }

        public AbstractExternaAppMessage GetMessageInstance(string pMessageContent)
        {
            AbstractExternaAppMessage emsg = null;
            string[] msgParts = null;
            ExternalAppsMessageTypeEnum msgType = ExternalAppsMessageTypeEnum.CONNECT_APP;

            if (!string.IsNullOrEmpty(pMessageContent))
            {
                // The split stops at three parts, so any :: inside the payload stays there:
                // a::COLLECT_DATACLASS::{x::y} gives the payload {x::y}. Input with fewer than two
                // separators fails the length check.
                msgParts = pMessageContent.Split(new string[] { "::" }, 3, StringSplitOptions.None);

                if (msgParts.Length == 3)
                {
                    // Type names are matched ignoring case, so collect_dataclass also works.
                    // Enum.TryParse also accepts numeric strings; a number with no named member
                    // reaches the default case and gives null.
                    if (Enum.TryParse(msgParts[INDEX_MESSAGE_TYPE], true, out msgType))
                    {
                        LOG.Info("MessageType is " + Enum.GetName(typeof(ExternalAppsMessageTypeEnum), msgType));

                        switch (msgType)
                        {
                            case ExternalAppsMessageTypeEnum.COLLECT_DATACLASS:
                                emsg = new CollectDataClassMessage(msgParts[INDEX_APP_ID], msgParts[INDEX_PAYLOAD]);
                                break;

                            // Connect, get-consent and get-privacy-documents messages ignore the
                            // payload part. The text must still contain two separators, or the
                            // length check fails first.
                            case ExternalAppsMessageTypeEnum.CONNECT_APP:
                                emsg = new ConnectAppMessage(msgParts[INDEX_APP_ID], string.Empty);
                                break;

                            case ExternalAppsMessageTypeEnum.REGISTER_DATACLASS:
                                emsg = new RegisterDataClassMessage(msgParts[INDEX_APP_ID], msgParts[INDEX_PAYLOAD]);
                                break;

                            case ExternalAppsMessageTypeEnum.GET_CONSENT:
                                emsg = new GetConsentMessage(msgParts[INDEX_APP_ID]);
                                break;

                            case ExternalAppsMessageTypeEnum.SET_CONSENT:
                                emsg = new SetConsentMessage(msgParts[INDEX_APP_ID], msgParts[INDEX_PAYLOAD]);
                                break;

                            case ExternalAppsMessageTypeEnum.GET_PRIVACY_DOCUMENTS:
                                emsg = new GetPrivacyDocumentsMessage(msgParts[INDEX_APP_ID]);
                                break;

                            default:
                                LOG.Error("Unknown message type. Msg = " + pMessageContent);
                                emsg = null;
                                break;
                        }
                    }
                    else
                    {
                        LOG.Error("Could not parse message type. Msg = " + pMessageContent);
                    }
                }
                else
                {
                    LOG.Error("Malformed or unknown message. Msg = " + pMessageContent);
                }
            }

            return emsg;
        }
    }
}
