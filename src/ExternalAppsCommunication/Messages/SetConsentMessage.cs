/*
 * Applies consent settings sent by an external app. It loads the stored consent record and refuses
 * to change it on a managed device. Otherwise it replaces the record's processing permissions with
 * those parsed from the payload and saves the record. When the marketing choice changes, a
 * notification is started in the background. If every permission is now rejected, stored data
 * folders are wiped and recreated, quota usage is reset, and the core executable is launched with
 * --farewell if anything had been accepted before.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages.Interface;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages
{
    public class SetConsentMessage : AbstractExternaAppMessage, IExternalAppMessage
    {
        public SetConsentMessage(string pExternalAppId, string pPayload)
        {
            ExternalAppId = pExternalAppId;
            _messagePayload = pPayload;
        }

        public AbstractExternaAppMessage ProcessMessage()
        {
            var consentRecord = ConsentRecord.Load();

            // Kept before the record's property is replaced, so revocation handling can compare
            // the old permissions with the new ones.
            var  previousProcessingPermissions = consentRecord.ProcessingPermissions;

            if (consentRecord.Managed)
            {
                LOG.Warn("Could not set consent for AppID={" + ExternalAppId + "}. Device is Managed.");
                return new ExternalAppErrorMessage(ExternalAppId, ExternalAppsErrorTypeEnum.UnableToSetConsentForManagedDevice);
            }


            // When FromJson returns null, a MalformedJson error is returned before anything is
            // saved.
            ProcessingPermissions processingPermissions = ProcessingPermissions.FromJson(this._messagePayload);

            if (processingPermissions == null)
            {
                LOG.Error("Failed to Parse ProcessingPermissions from payload: " + this._messagePayload);
                return new ExternalAppErrorMessage(ExternalAppId, ExternalAppsErrorTypeEnum.MalformedJson);
            }

            // Only a change in the marketing permission starts the notification; changes to the
            // other permissions are saved without one.
            bool valueChanged = consentRecord.ProcessingPermissions.Marketing != processingPermissions.Marketing;

            consentRecord.ProcessingPermissions = processingPermissions;
            // The sending app's id is recorded as the source of this consent.
            consentRecord.ConsentSource = ExternalAppId;
            consentRecord.Save();

            if (valueChanged)
            {
                try
                {
                    // The task is not awaited, so the reply to the app does not wait for the
                    // notification.
                    Task.Run<int>(() => consentRecord.SendNotificationToNetworkCapService());
                }
                catch (AggregateException aggregateEx)
                {
                    foreach (var innerEx in aggregateEx.Flatten().InnerExceptions)
                    {
                        LOG.Error("Could not Send notification to' NetworkCap: " + innerEx.Message);
                    }
                }
                catch (Exception ex)
                {
                    LOG.Error("Could not Send notification to NetworkCap: " + ex.Message);
                }
            }

            HandleConsentRevocation(consentRecord.ProcessingPermissions, previousProcessingPermissions);

            return new ExternalAppSuccess(ExternalAppId);
        }

        /// <summary>
        /// Acts only when the new permissions reject everything: the data folders are wiped and
        /// quota usage is reset. The farewell is sent only when the previous set had some accepted
        /// permission, so sending an all-rejected setting a second time does not send it again.
        /// </summary>
        public static void HandleConsentRevocation(ProcessingPermissions newProcessingPermissions, ProcessingPermissions previousProcessingPermissions)
        {
            if (newProcessingPermissions.AllRejected())
            {
                RevocationCleanupDirectories();
                ExternalAppQuotaManager.ResetQuotaUsage();

                if (previousProcessingPermissions.AnyAccepted())
                {
                    SendFarewellMessage();
                }

            }
        }
        #region Consent Revocation Methods
        /// <summary>
        /// Each listed folder that exists is deleted with its contents and recreated empty; folders
        /// that do not exist are skipped and not created. A failure on one folder is logged, and
        /// the remaining folders are still processed.
        /// </summary>
        private static void RevocationCleanupDirectories()
        {
            LOG.Warn("All ProcessingPermissions are set to Rejected. Wiping stored data from ProgramData folders");

            string[] directoriesToClean = new string[]{
                Path.Combine(ExternalAppsConstants.CommonDataFolderPath, "External Apps"),
                Path.Combine(ExternalAppsConstants.CommonDataFolderPath, "Provider Data"),
                Path.Combine(ExternalAppsConstants.CommonDataFolderPath,"Provider State"),
                Path.Combine(ExternalAppsConstants.CommonDataFolderPath, "History"),
                Path.Combine(TouchpointAnalyticsClientConstants.TransferInterfaceFolder, "retry-later"),
                Path.Combine(TouchpointAnalyticsClientConstants.TransferInterfaceFolder, "malformed"),
                Path.Combine(TouchpointAnalyticsClientConstants.TransferInterfaceFolder, "retry-monitor-later"),
                Path.Combine(TouchpointAnalyticsClientConstants.TransferInterfaceFolder, "size-exceeded"),
                TouchpointAnalyticsClientConstants.MONITOR_DATA_FOLDER,
                TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER
            };

            foreach (string directory in directoriesToClean)
            {
                try
                {
                    if (Directory.Exists(directory))
                    {
                        FileSystemUtils.DirectoryDelete(directory, true);
                        FileSystemUtils.CreateDirectory(directory);
                    }
                }
                catch (Exception ex)
                {
                    LOG.Error("Exception thrown while deleting/recreating folder:" + directory + ". Exception:" + ex.Message);
                }
            }
        }

        public override string ToString()
        {
            return string.Format("{0}::{1}::{2}", ExternalAppId, ExternalAppsMessageTypeEnum.SET_CONSENT, _messagePayload);
        }

        /// <summary>
        /// Starts the core executable from the program files folder with the --farewell argument
        /// and does not wait for it to finish.
        /// </summary>
        public static void SendFarewellMessage()
        {
            LOG.Warn("Invoking Core to send Farewell Message");

            string pathToCore = GetPathToCore();

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = pathToCore,
                Arguments = "--farewell",
                UseShellExecute = false
            };

            // Only the handle is released; the started process keeps running.
            Process.Start(psi)?.Dispose();
        }

        private static string GetPathToCore()
        {
            return Path.Combine(TouchpointAnalyticsClientConstants.ProgramFilesFolder, TouchpointAnalyticsClientConstants.ExeName);
        }
        #endregion

    }
}
