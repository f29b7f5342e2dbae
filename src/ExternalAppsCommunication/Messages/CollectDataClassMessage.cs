/*
 * Handles a collect-data message from an external app. After checking stored consent, it parses
 * the JSON payload and checks every data class entry against the metadata saved when that class
 * was registered. If all entries pass, it writes the whole payload, encrypted, as one file in the
 * app's data class folder. ProcessMessage drives the flow, CollectContent validates and stops at
 * the first failing entry, ValidateFieldType checks one value against a type name, and SaveEvent
 * charges the app's quota and writes the file. A new GUID per call names the saved file and is
 * returned as the transaction id.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Dataclass;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages.Interface;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Metadata;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages
{
    public class CollectDataClassMessage : AbstractExternaAppMessage, IExternalAppMessage
    {
        public CollectDataClassMessage(string pExternalAppId, string pPayload)
        {
            ExternalAppId = pExternalAppId;
            _messagePayload = pPayload;
        }

        /// <summary>
        /// Any exception from parsing, or one that escapes CollectContent, lands in the catch below
        /// and is reported as MalformedJson. For example, a payload without an events list makes
        /// the loop in CollectContent throw and is reported this way.
        /// </summary>
        public AbstractExternaAppMessage ProcessMessage()
        {
            AbstractExternaAppMessage emsg = null;
            // Created before validation; it becomes the stored file's name and the TransactionId
            // returned to the app on success.
            var transactionId = Guid.NewGuid().ToString();

            LOG.Debug(string.Format("Processing message {0}::{1}::{2}", ExternalAppId, ExternalAppsMessageTypeEnum.COLLECT_DATACLASS, _messagePayload));

            // Consent is read from the stored record for each message. When processing is not
            // allowed, the data is dropped but a success is still returned to the app.
            if (!ConsentRecord.Load().ProcessData)
            {
                LOG.Warn(string.Format("Consent is false, silently discarding message {0}::{1}::{2}", ExternalAppId, ExternalAppsMessageTypeEnum.COLLECT_DATACLASS, _messagePayload));
                return new ExternalAppSuccess(ExternalAppId);
            }

            // A null or empty payload is reported as InvalidDataclassRegistration rather than as
            // malformed JSON.
            if (!string.IsNullOrEmpty(_messagePayload))
            {
                try
                {
                    // The payload becomes a list of events; each event's data is a list of
                    // dictionaries that map a data class id to its field values.
                    ExternalAppsDataclassJson dataclass = JsonConvert.DeserializeObject<ExternalAppsDataclassJson>(_messagePayload);
                    emsg = CollectContent(transactionId, dataclass);
                }
                catch (Exception ex)
                {
                    LOG.Error("Unable to parse message. Reason: " + ex.Message);
                    emsg = new ExternalAppErrorMessage(ExternalAppId, ExternalAppsErrorTypeEnum.MalformedJson);
                }
            }
            else
            {
                emsg = new ExternalAppErrorMessage(ExternalAppId, ExternalAppsErrorTypeEnum.InvalidDataclassRegistration);
                LOG.Warn("Message Payload empty");
            }

            return emsg;
        }

        /// <summary>
        /// Same id::type::payload shape that the factory splits, with the type fixed to
        /// COLLECT_DATACLASS.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}::{1}::{2}", ExternalAppId, ExternalAppsMessageTypeEnum.COLLECT_DATACLASS, _messagePayload);
        }

        /// <summary>
        /// Walks every event, every dictionary in its data and every data class id key in those
        /// dictionaries. Each key adds one to totalDataclassCount, and the first key that fails a
        /// check ends the walk with an error. For example, two events that each hold keys A and B
        /// give a count of 4 if all pass. SaveEvent is reached only when every key passes, and it
        /// stores the original payload text, not the parsed object.
        /// </summary>
        private AbstractExternaAppMessage CollectContent(string pTransactionId, ExternalAppsDataclassJson data)
        {
            int totalDataclassCount = 0;

            foreach (EventEntryJson eventEntry in data.events)
            {
                var eventData = eventEntry.data;

                foreach (Dictionary<string, Dictionary<string, string>> items in eventData)
                {
                    foreach (string key in items.Keys)
                    {
                        totalDataclassCount++;

                        // The metadata file is named after the data class id with dots turned into
                        // underscores, in a folder per app. For example, id a.b from app X maps to
                        // METADATA_BASE_FOLDER/X/a_b.json.
                        string metadataFilePath = Path.Combine(ExternalAppsConstants.METADATA_BASE_FOLDER, ExternalAppId, key.Replace('.', '_') + ".json");

                        // A key or app id whose combined path resolves outside the metadata base
                        // folder, for example one containing .., fails this check. Such a key is
                        // treated like an id with no metadata file and reported as unregistered.
                        if (IsInsideFolder(ExternalAppsConstants.METADATA_BASE_FOLDER, metadataFilePath) && File.Exists(metadataFilePath))
                        {
                            // Each registered entry must carry a DT value before its other fields
                            // are checked. That value must match yyyyMMdd'T'HHmmss exactly.
                            if (!items[key].ContainsKey("DT"))
                            {
                                return new ExternalAppErrorMessage(ExternalAppId, ExternalAppsErrorTypeEnum.DateTimeFieldIsRequired);

                            }

                            else if (!ValidateFieldType("datetime", items[key]["DT"]))
                            {
                                List<ExternalAppMessageResultItem> resultItems = new List<ExternalAppMessageResultItem>()
                                {
                                    new ExternalAppMessageResultItem()
                                    {
                                        Name = "ErrorMessage",
                                        Value = "Error parsing DateTime Value from DataClass Id " + key + ". Received Value: "+ items[key]["DT"]+ " - Expected format: yyyyMMdd'T'HHmmss"
                                    }
                                };

                                // The failing DT value and the expected format are returned to the
                                // app in the error's result items.
                                return new ExternalAppErrorMessage(ExternalAppId, ExternalAppsErrorTypeEnum.InvalidDatetimeFormat, resultItems);
                            }

                            try
                            {
                                // Metadata saved at registration is stored encrypted, so it is
                                // decrypted before it is parsed. A failure while reading,
                                // decrypting or parsing falls into the catch blocks below.
                                ExternalAppsDataClassJsonMetadata previousMetadata = JsonConvert.DeserializeObject<ExternalAppsDataClassJsonMetadata>(
                                    CryptoUtils.DecryptString(
                                        File.ReadAllText(
                                            metadataFilePath)));

                                // Field ids are compared ordinally with List.Contains, while DT
                                // and V are skipped without regard to case. With metadata fields
                                // {Name}, the keys DT, v and Name pass, but a key written as name
                                // is reported as not found.
                                List<string> metadataFieldsId = new List<string>(previousMetadata.Fields.Select(field => field.ID).ToArray());
                                List<string> collectDataFieldsId = new List<string>(items[key].Select(entry => entry.Key).ToArray());

                                // gets all collect data fields that are not on the metadata used on previous registration
                                List<string> fieldsNotFoundOnMetadata = new List<string>(items[key]
                                    .Where(entry => !(entry.Key.ToUpper() == "DT" || entry.Key.ToUpper() == "V") && !metadataFieldsId.Contains(entry.Key))
                                    .Select(entry => entry.Key).ToArray());

                                // check if collect data contains fields that were not on metadata used on previous registration
                                if (fieldsNotFoundOnMetadata != null && fieldsNotFoundOnMetadata.Count > 0)
                                {
                                    var resultItems = new List<ExternalAppMessageResultItem>()
                                    {
                                        new ExternalAppMessageResultItem()
                                        {
                                            Name = "ErrorMessage",
                                            Value = "Error DataClass Id " + key + " does not follow previous registered format. Following fields where not found on previous register " + string.Join("", fieldsNotFoundOnMetadata.ToArray())
                                        }
                                    };

                                    return new ExternalAppErrorMessage(ExternalAppId, ExternalAppsErrorTypeEnum.DataclassNotFollowRegisteredFormat, resultItems);
                                }

                                // validate each field on collect message against the fields on metadata used on previous registration
                                foreach (ExternalAppsJsonFieldMetadata fieldMetadata in previousMetadata.Fields)
                                {
                                    // field exists on collect
                                    if (items[key].Keys.Contains(fieldMetadata.ID))
                                    {
                                        // field type validation
                                        if (!ValidateFieldType(fieldMetadata.Type, items[key][fieldMetadata.ID]))
                                        {
                                            // A present value that fails its registered type ends
                                            // the walk with DataclassNotFollowRegisteredFormat.
                                            // For example, abc fails for a field registered as
                                            // integer.
                                            List<ExternalAppMessageResultItem> resultItems = new List<ExternalAppMessageResultItem>()
                                            {
                                                new ExternalAppMessageResultItem()
                                                {
                                                    Name = "ErrorMessage",
                                                    Value = "Error DataClass Id " + key + " does not follow previous registered format. Field "+ fieldMetadata.ID +" must be of type "+fieldMetadata.Type
                                                }
                                            };

                                            return new ExternalAppErrorMessage(ExternalAppId, ExternalAppsErrorTypeEnum.DataclassNotFollowRegisteredFormat, resultItems);
                                        }
                                    }
                                    else if (!fieldMetadata.Nullable)
                                    {
                                        // A metadata field that is missing from the entry is an
                                        // error only when the metadata marks it as not Nullable.
                                        List<ExternalAppMessageResultItem> resultItems = new List<ExternalAppMessageResultItem>()
                                        {
                                            new ExternalAppMessageResultItem()
                                            {
                                                Name = "ErrorMessage",
                                                Value = "Error Required field " + fieldMetadata.ID + " is missed on DataClass Id " + key + " according with previous registration"
                                            }
                                        };

                                        return new ExternalAppErrorMessage(ExternalAppId, ExternalAppsErrorTypeEnum.DataclassNotFollowRegisteredFormat, resultItems);
                                    }
                                }
                            }
                            catch (JsonReaderException ex)
                            {
                                // All three catch blocks return MalformedJson and differ only in
                                // their text: unreadable JSON in the stored metadata, an IO
                                // failure reading the file, or any other exception while loading
                                // or checking it.
                                List<ExternalAppMessageResultItem> resultItems = new List<ExternalAppMessageResultItem>()
                                {
                                    new ExternalAppMessageResultItem()
                                    {
                                        Name = "ErrorMessage",
                                        Value = "Error parsing content from previously registered DataClass Id " + key + ". Additional information " + ex.Message
                                    }
                                };

                                return new ExternalAppErrorMessage(ExternalAppId, ExternalAppsErrorTypeEnum.MalformedJson, resultItems);
                            }
                            catch (IOException ex)
                            {
                                List<ExternalAppMessageResultItem> resultItems = new List<ExternalAppMessageResultItem>()
                                {
                                    new ExternalAppMessageResultItem()
                                    {
                                        Name = "ErrorMessage",
                                        Value = "Error reading content from previously registered DataClass Id " + key + ". Additional information " + ex.Message
                                    }
                                };

                                return new ExternalAppErrorMessage(ExternalAppId, ExternalAppsErrorTypeEnum.MalformedJson, resultItems);
                            }
                            catch (Exception ex)
                            {
                                List<ExternalAppMessageResultItem> resultItems = new List<ExternalAppMessageResultItem>()
                                {
                                    new ExternalAppMessageResultItem()
                                    {
                                        Name = "ErrorMessage",
                                        Value = "Error reading content from DataClass Id " + key + ". Additional information " + ex.Message
                                    }
                                };

                                return new ExternalAppErrorMessage(ExternalAppId, ExternalAppsErrorTypeEnum.MalformedJson, resultItems);
                            }
                        }
                        else
                        {
                            // Reached when the metadata file does not exist or its path resolves
                            // outside the metadata folder, so the key is treated as never
                            // registered.
                            List<ExternalAppMessageResultItem> resultItems = new List<ExternalAppMessageResultItem>()
                            {
                                new ExternalAppMessageResultItem()
                                {
                                    Name = "ErrorMessage",
                                    Value = "Dataclass Id " + key + " was found on collect message but was not registered previously"
                                }
                            };

                            return new ExternalAppErrorMessage(ExternalAppId, ExternalAppsErrorTypeEnum.UnregisteredDataclass, resultItems);
                        }
                    }
                }
            }

            // Reached only when every key passed. A payload whose events hold no keys also gets
            // here, with a count of 0, and is saved.
            return SaveEvent(pTransactionId, totalDataclassCount);
        }

        /// <summary>
        /// Resolves both paths to absolute form, removes trailing separators, and accepts the path
        /// if it equals the base or starts with the base plus a separator, ignoring case. Adding
        /// the separator stops a sibling folder such as C:\data2 from matching base C:\data, and an
        /// empty base means the current directory. For example, base C:\meta with
        /// C:\meta\X\..\..\y.json resolves to C:\y.json and is rejected.
        /// </summary>
        private static bool IsInsideFolder(string pBaseFolder, string pPath)
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(pBaseFolder) ? "." : pBaseFolder).TrimEnd(separators);
            string full = Path.GetFullPath(pPath).TrimEnd(separators);
            return string.Equals(full, baseFull, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Type names are matched exactly and case-sensitively. The names long, integer, double and
        /// datetime each have a parse rule, any other name is read as varchar(n), and a name that
        /// fits none of these fails.
        /// </summary>
        private bool ValidateFieldType(string pFieldType, string pValue)
        {
            switch (pFieldType)
            {
                case "long":

                    // long uses the Int64 range and integer the Int32 range, so 3000000000 passes
                    // as long but fails as integer.
                    return Int64.TryParse(pValue, out _);

                case "integer":

                    return Int32.TryParse(pValue, out _);

                case "double":

                    // Parses with the invariant culture, so "1.5" is accepted on every machine
                    // whatever its locale.
                    return Double.TryParse(pValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _);

                case "datetime":

                    try
                    {
                        // The format has no separators apart from the literal T, so a value
                        // written with dashes or colons throws here and gives false.
                        DateTime.ParseExact(pValue, "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }

                default:
                    {
                        // The pattern is not anchored, so any type string that contains varchar(n)
                        // matches. A value passes only if it is not empty, n is at most 256, and
                        // its length is at most n. With varchar(10), hello passes and an empty
                        // string fails; with varchar(300), every value fails.
                        Regex r = new Regex(@"varchar\((?<VarcharAmount>\d+)\)");
                        Match match = r.Match(pFieldType);

                        int varcharIntValue = 0;
                        if (match.Success &&
                            Int32.TryParse(match.Groups["VarcharAmount"].Value, out varcharIntValue))
                        {
                            if (!string.IsNullOrEmpty(pValue) && varcharIntValue <= 256)
                            {

                                if (pValue.Length <= varcharIntValue)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Writes the original payload, encrypted, as &lt;transaction id&gt;.json in the app's
        /// folder under DATACLASS_BASE_FOLDER, creating the folder if needed. The quota must accept
        /// the encrypted text first; if it refuses, the method returns QuotaExceeded and writes
        /// nothing. IO, access and other exceptions are caught and returned as their own error
        /// types.
        /// </summary>
        private AbstractExternaAppMessage SaveEvent(string pTransactionId, int totalDataclassCount)
        {
            AbstractExternaAppMessage emsg = null;

            // One folder per app id: DATACLASS_BASE_FOLDER/<app id>.
            string registrationTargetDir = Path.Combine(ExternalAppsConstants.DATACLASS_BASE_FOLDER, ExternalAppId);

            try
            {
                // An app id that contains path parts could resolve outside the data class folder.
                // The exception thrown here is returned as NotRightAccessToWrite by the catch
                // below.
                if (!IsInsideFolder(ExternalAppsConstants.DATACLASS_BASE_FOLDER, registrationTargetDir))
                {
                    throw new UnauthorizedAccessException("Target folder for application " + ExternalAppId + " is outside the dataclass folder");
                }

                // check target dir
                if (!Directory.Exists(registrationTargetDir))
                {
                    Directory.CreateDirectory(registrationTargetDir);
                }

                // The stored copy is the full original payload text, not only the entries that
                // were validated.
                string encryptedContent = CryptoUtils.EncryptString(_messagePayload);

                // The quota is charged with the encrypted size before the write; if the write
                // fails, the usage is counted again from the files on disk.
                if (ExternalAppQuotaManager.AddToQuota(ExternalAppId, encryptedContent))
                {
                    try
                    {
                        // write content to target location
                        File.WriteAllText(Path.Combine(registrationTargetDir, pTransactionId + ".json"), encryptedContent);
                    }
                    catch
                    {
                        ExternalAppQuotaManager.RecountQuotaUsage();
                        // Rethrown after the recount so the outer catch blocks still map the
                        // failure to an error message.
                        throw;
                    }

                    LOG.Debug(string.Format("Processing message {0}::{1}::{2}", ExternalAppId, ExternalAppsMessageTypeEnum.REGISTER_DATACLASS, _messagePayload));

                    List<ExternalAppMessageResultItem> resultItems = new List<ExternalAppMessageResultItem>();

                    // The success body carries the transaction id and the number of data class
                    // keys that were validated.
                    resultItems.Add(new ExternalAppMessageResultItem()
                    {
                        Name = "TransactionId",
                        Value = pTransactionId
                    });

                    resultItems.Add(new ExternalAppMessageResultItem()
                    {
                        Name = "DataclassesFound",
                        Value = totalDataclassCount.ToString()
                    });

                    emsg = new ExternalAppSuccess(ExternalAppId, resultItems);
                }
                else
                {
                    LOG.Error("Error during dataclass save: Application " + ExternalAppId + " has exceeded its quota");
                    emsg = new ExternalAppErrorMessage(ExternalAppId, ExternalAppsErrorTypeEnum.QuotaExceeded);
                }

            }
            catch (IOException ioEx)
            {
                LOG.Error("Error during dataclass save.", ioEx);
                emsg = new ExternalAppErrorMessage(ExternalAppId, ExternalAppsErrorTypeEnum.ErrorIODataclassRegistration);
            }
            catch (UnauthorizedAccessException UnAuthEx)
            {
                LOG.Error("Error during dataclass save.", UnAuthEx);
                emsg = new ExternalAppErrorMessage(ExternalAppId, ExternalAppsErrorTypeEnum.NotRightAccessToWrite);
            }
            catch (Exception ex)
            {
                LOG.Error("Error during dataclass save.", ex);
                emsg = new ExternalAppErrorMessage(ExternalAppId, ExternalAppsErrorTypeEnum.GenericError);
            }

            return emsg;
        }
    }
}
