/*
 * Base class for data providers. Each collection run records how many data-class objects the
 * provider collected, and later how many it uploaded, and all records can be rendered as one JSON
 * summary line. When the type loads, it reads the saved provider executions file so each record
 * can carry that provider's last execution and refresh dates. Subclasses call a
 * CollectProviderInfo overload after collecting, which appends a record keyed by their data-class
 * key to a list shared by all providers. UploadedProviderInfo fills in the upload count, and
 * ProvidersResultInfo serializes the whole list.
 */
using IXVEVO.Code.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public abstract class ProviderLogInfoUtils : IHasDataclass
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ProviderLogInfoUtils));

        /// <summary>
        /// The list is shared by every provider instance for the life of the process; records are
        /// only ever added here.
        /// </summary>
        private static List<ProviderInfo> _collectedProviders = new List<ProviderInfo>();
        /// <summary>
        /// Assigned only in the static constructor, it stays null when the file is missing, empty
        /// or unreadable, and the lookups below then find no dates.
        /// </summary>
        private static readonly List<ProviderExecution> providerExecutions = null;

        private ProviderInfo _providerInfo;
        public abstract Type DataClassType { get; }
        public abstract string Name { get; }


        private static string _className { get { return "ProviderLogInfoUtils"; } }
        /// <summary>
        /// The key is read from the DataClassKey attribute on the subclass's data-class type; a
        /// null type, a missing attribute or an empty value throws an error that names the
        /// provider.
        /// </summary>
        private string _dataClassKey
        {
            get
            {
                string key = DataClassType?.GetCustomAttribute<DataClassKey>()?.value;
                if (!string.IsNullOrEmpty(key))
                {
                    return key;
                }
                throw new Exception("Unable to get DataClassKey for provider '" + Name + "'");
            }
        }

        private class ProviderObjectResult
        {
            /// <summary>
            /// Because null values are ignored, the error fallback at the end, with both members
            /// null, serializes as {}.
            /// </summary>
            [JsonProperty(PropertyName = "count", NullValueHandling = NullValueHandling.Ignore)]
            public int? Count { get; set; }
            [JsonProperty(PropertyName = "result", NullValueHandling = NullValueHandling.Ignore)]
            public List<ProviderInfo> Result { get; set; }
        }

        private class ProviderInfo
        {
            /// <summary>
            /// The short property names keep the summary compact, for example
            /// {"p":"key","c":5,"u":5}.
            /// </summary>
            [JsonProperty(PropertyName = "p")]
            public string ProviderName { get; private set; }
            [JsonProperty(PropertyName = "c")]
            public int CollectedCount { get; private set; }
            [JsonProperty(PropertyName = "u")]
            public int UploadedCount { get; set; }
            [JsonProperty(PropertyName = "ped", NullValueHandling = NullValueHandling.Ignore)]
            public string ExecutionDate { get; private set; }
            [JsonProperty(PropertyName = "prd", NullValueHandling = NullValueHandling.Ignore)]
            public string RefreshDate { get; private set; }

            public ProviderInfo(string providerName, int objectCount, DateTime? executionDate, DateTime? refreshDate)
            {
                this.ProviderName = providerName;
                this.CollectedCount = objectCount;
                // Convert.ToString formats the date in the current culture, so the text differs
                // between machines with different regional settings.
                this.ExecutionDate = executionDate.HasValue ? Convert.ToString(executionDate) : null;
                this.RefreshDate = refreshDate.HasValue ? Convert.ToString(refreshDate) : null;
            }
        }

        static ProviderLogInfoUtils()
        {
            try
            {
                // This runs once, before the class is first used, and each failure is logged and
                // swallowed so providers still work without dates.
                string fileContent = FileSystemUtils.ReadAllText(TouchpointAnalyticsClientConstants.ProviderExecutionsFilePath, false);
                if(!string.IsNullOrEmpty(fileContent))
                {
                    providerExecutions = JsonConvert.DeserializeObject<List<ProviderExecution>>(fileContent);
                }
                else
                {
                    LOG.Debug("No data found in '" + TouchpointAnalyticsClientConstants.ProviderExecutionsFilePath + "'");
                }
            }
            catch(FileNotFoundException fileNotFoundEx)
            {
                // A missing file is expected, so it is logged at debug level only.
                LOG.Debug(fileNotFoundEx.Message);
            }
            catch (Exception ex)
            {
                LOG.Error(string.Format("Unable to process 'providerexecutions.json'.\nException : {0}", ex));
            }
        }

        private void CreateProviderLogInfoInstance(int dataClassCollected)
        {
            try
            {
                // Executions are matched on the provider Name, while the record is labelled by its
                // data-class key; the first execution entry with that name wins.
                var providerExecution = providerExecutions?.Where(execution => execution.Name == Name)?.FirstOrDefault();
                // If the key cannot be read, no record is added, and the catch below logs the
                // failure at info level.
                _providerInfo = new ProviderInfo(_dataClassKey, dataClassCollected, providerExecution?.ExecutionDate, providerExecution?.RefreshDate);
                if (_providerInfo != null)
                    _collectedProviders.Add(_providerInfo);
            }
            catch (Exception ex)
            {
                LOG.Info(string.Format("Unable to get DataClassKey for type '{0}'.\nException : {1}", this.DataClassType?.Name, ex));
            }
        }

        protected void CollectProviderInfo<T>(List<T> dataclasses)
        {
            try
            {
                // A null list counts as zero, so a provider that found nothing still appears in
                // the summary.
                int dataClassCollected = (dataclasses != null) ? dataclasses.Count : 0;
                CreateProviderLogInfoInstance(dataClassCollected);
            }
            catch (Exception ex)
            {
                LOG.Info(string.Format("Error while collecting ProviderLogInfo.\nException : {0}", ex));
            }
        }

        protected void CollectProviderInfo<T>(T dataclass)
        {
            try
            {
                // A single object counts as 1 when present and 0 when null.
                int dataClassCollected = (dataclass == null) ? 0 : 1;
                CreateProviderLogInfoInstance(dataClassCollected);
            }
            catch (Exception ex)
            {
                LOG.Info(string.Format("Error while collecting ProviderLogInfo.\nException : {0}", ex));
            }
        }

        protected void CollectProviderInfo(int dataClassCount)
        {
            try
            {
                CreateProviderLogInfoInstance(dataClassCount);
            }
            catch (Exception ex)
            {
                LOG.Info(string.Format("Error while collecting ProviderLogInfo.\nException : {0}", ex));
            }
        }

        /// <summary>
        /// Set Uploaded Data Class Count
        /// </summary>
        /// <param name="dataClassCount"></param>
        public void UploadedProviderInfo(int dataClassCount)
        {
            try
            {
                if (_collectedProviders.Count > 0)
                {
                    // The scan runs from the end, so the newest record for this key gets the
                    // count. For example, with records A, B, A, an upload for A updates the third.
                    // When no record matches, nothing changes.
                    for (int index = _collectedProviders.Count - 1; index >= 0; index--)
                    {
                        // Trimming both sides lets keys that differ only by surrounding spaces
                        // match.
                        if (_collectedProviders[index]?.ProviderName?.Trim() == _dataClassKey?.Trim())
                        {
                            _collectedProviders[index].UploadedCount = dataClassCount;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Info(string.Format("Error while collecting Provider Count Info for type '{0}'.\nException : {1}", this.DataClassType?.Name, ex));
            }
        }

        /// <summary>
        /// Providers Result Info
        /// </summary>
        public static string ProvidersResultInfo()
        {
            StringBuilder sbProviderResultInfo = new StringBuilder();
            try
            {
                sbProviderResultInfo.Append("[ProvidersResult]:");
                // The shared list itself is the lock object while it is being serialized.
                lock (_collectedProviders)
                {
                    // Result refers to the live list, so every record collected in the process is
                    // included; two records give [ProvidersResult]:{"count":2,"result":[...]}.
                    ProviderObjectResult providerObjResult = new ProviderObjectResult
                    {
                        Count = _collectedProviders.Count,
                        Result = _collectedProviders
                    };

                    sbProviderResultInfo.Append(JsonConvert.SerializeObject(providerObjResult));
                }
            }
            catch (Exception ex)
            {
                string logMessage = string.Format("Error While processing {0} :: ProvidersResultInfo.\nException : {1}", _className, ex);
                LOG.Info(logMessage);
                EventLogUtils.WriteEntryInEvents(logMessage, EventLogEntryType.Information, WindowsEventCodes.Undefined, _className, EventLogEntryType.Error);
                // On failure the prefix is kept and an empty object follows it, giving
                // "[ProvidersResult]:{}".
                sbProviderResultInfo.Append(JsonConvert.SerializeObject(new ProviderObjectResult()));
            }

            return Convert.ToString(sbProviderResultInfo);
        }
    }
}
