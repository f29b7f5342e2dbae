/*
 * Handles an external app's request to register a dataclass description. It parses the JSON
 * payload, requires the id, name and version, and asks the authorization manager whether this
 * app's configuration lists that id. It then writes the payload, encrypted, to a per-app file
 * under the metadata folder. Each failure maps to its own error code in the reply. The
 * authorization lookup uses the manager's cache, so registration succeeds only while the app id is
 * connected through ConnectApp.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Management;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages.Interface;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Metadata;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Windows;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages
{
    public class RegisterDataClassMessage : AbstractExternaAppMessage, IExternalAppMessage
    {
        public RegisterDataClassMessage(string pExternalAppId, string pPayload)
        {
            this.ExternalAppId = pExternalAppId;
            // The raw payload is kept unchanged. It is both the parse input and the text that is
            // saved and echoed by ToString.
            this._messagePayload = pPayload;
        }

        public AbstractExternaAppMessage ProcessMessage()
        {
            AbstractExternaAppMessage result = null;

            // A null or empty payload skips parsing and yields InvalidDataclassRegistration.
            if (!string.IsNullOrEmpty(this._messagePayload))
            {
                // Each app gets its own folder named by its id, e.g. for app appA,
                // METADATA_BASE_FOLDER\appA.
                string appFolder = Path.Combine(ExternalAppsConstants.METADATA_BASE_FOLDER, this.ExternalAppId);

                ExternalAppsDataClassJsonMetadata metadata = null;
                try
                {
                    // Properties absent from the JSON stay null, and a JSON null literal yields
                    // null metadata. Both cases lead to MalformedDataclass below.
                    metadata = JsonConvert.DeserializeObject<ExternalAppsDataClassJsonMetadata>(this._messagePayload);

                    // Fields is not checked, so a description without fields is accepted.
                    if (metadata != null && metadata.Key != null && metadata.Name != null && metadata.Version != null)
                    {
                        ExternalAppConfigEntry appConfig = ExternalAppAuthorizationManager.Instance().GetExternalAppConfig(this.ExternalAppId, metadata.Key);

                        // Dots in the id become underscores. For example, "com.app.events" is
                        // saved as "com_app_events.json".
                        string fileName = metadata.Key.Replace('.', '_') + ".json";

                        if (appConfig != null)
                        {
                            //create descriptor folder for client application
                            if (!Directory.Exists(appFolder))
                                Directory.CreateDirectory(appFolder);

                            //save/update dataclass descriptor
                            string messageEncryptedPayload = CryptoUtils.EncryptString(this._messagePayload);
                            // An existing file is overwritten whatever its version, and the
                            // original payload text is stored rather than a re-serialized object.
                            File.WriteAllText(Path.Combine(appFolder, fileName), messageEncryptedPayload);
                            // Only reached after a successful write, so the log entry marks a
                            // stored descriptor.
                            LOG.Debug(string.Format("Processing message {0}::{1}::{2}", this.ExternalAppId, ExternalAppsMessageTypeEnum.REGISTER_DATACLASS, this._messagePayload));
                            result = new ExternalAppSuccess(this.ExternalAppId);
                        }
                        else
                        {
                            LOG.Warn("Dataclass is not authorized for this application");
                            // The dataclass id is not listed for this app, or the app is not
                            // connected. Nothing is written to disk.
                            result = new ExternalAppErrorMessage(this.ExternalAppId, ExternalAppsErrorTypeEnum.DataclassIsNotAuthorizedForThisApplication);
                        }

                    }
                    else
                    {
                        LOG.Warn("Message Payload content is invalid (malformed)");
                        // The JSON parsed, but the result was null or lacked an id, a name or a
                        // version.
                        result = new ExternalAppErrorMessage(this.ExternalAppId, ExternalAppsErrorTypeEnum.MalformedDataclass);
                    }
                }
                catch (JsonReaderException jre)
                {
                    LOG.Error("Error during parse received message " + this._messagePayload, jre);
                    // Only JSON syntax errors arrive here. A well-formed payload with a wrong
                    // value type raises a different Json.NET exception and ends in the generic
                    // catch.
                    result = new ExternalAppErrorMessage(this.ExternalAppId, ExternalAppsErrorTypeEnum.MalformedJson);
                }
                catch (IOException ioe)
                {
                    LOG.Error("Error during dataclass metadata save.", ioe);
                    // Covers failures from creating the folder or writing the file, including the
                    // IOException subclasses.
                    result = new ExternalAppErrorMessage(this.ExternalAppId, ExternalAppsErrorTypeEnum.ErrorIODataclassRegistration);
                }
                catch (UnauthorizedAccessException uae)
                {
                    LOG.Error("Error during dataclass metadata save.", uae);
                    // Raised when the process may not create the folder or write the file.
                    result = new ExternalAppErrorMessage(this.ExternalAppId, ExternalAppsErrorTypeEnum.NotRightAccessToWrite);
                }
                catch (Exception ex)
                {
                    LOG.Error("Error during dataclass metadata save.", ex);
                    // Anything else, including encryption failures, becomes GenericError. The
                    // specific catches must stay above this one or they would never run.
                    result = new ExternalAppErrorMessage(this.ExternalAppId, ExternalAppsErrorTypeEnum.GenericError);
                }
            }
            else
            {
                LOG.Warn("Message Payload is null or empty");
                result = new ExternalAppErrorMessage(this.ExternalAppId, ExternalAppsErrorTypeEnum.InvalidDataclassRegistration);
            }

            // Every branch assigns a reply, so the result is never null.
            return result;

        }

        public override string ToString()
        {
            return string.Format("{0}::{1}::{2}", this.ExternalAppId, ExternalAppsMessageTypeEnum.REGISTER_DATACLASS, this._messagePayload);
        }
    }
}
