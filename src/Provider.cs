/*
 * Base for providers that gather data classes and pass them to an IDataClassCollector. Its helpers
 * differ in how they use the provider's ProviderStateFile: some compare fresh data with the saved
 * state and collect only changes, one also marks vanished saved entries as missing, and others
 * collect everything without touching state. Each helper first hands its input, or a count, to
 * CollectProviderInfo. The class also builds per-provider and shared folder paths under the common
 * data folder and the data source base path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;

using log4net;

using Newtonsoft.Json;

using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    public abstract class Provider : EventLoggingWrapper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(Provider));

        public abstract WindowsEventCodes DefaultErrorCode { get; }
        public abstract void CollectNewDataClasses(ProviderStateFile providerStateFile,
            IDataClassCollector dataClassColector);

        /// <summary>
        /// Read by SaveInProviderState, which reports it to CollectProviderInfo and sends 0 for
        /// zero or negative values.
        /// </summary>
        protected int DataClassCollected { get; set; }

        public override string Name { get; }
        public override Type DataClassType { get; }

        public virtual IProviderViewController ViewController
        {
            get { return null; }
        }

        public virtual IProviderServiceModule ServiceModule
        {
            get { return null; }
        }

        private string BaseProviderDataSourcePath
        {
            get
            {
                return FileSystemUtils.BaseProviderDataSourcePath;
            }
        }

        /// <summary>
        /// Deletes the state file named after this type's full name, which ProviderStateFile places
        /// as '&lt;full name&gt;.dat' in the provider state folder, so no prior state remains;
        /// returns the result of FileSystemUtils.DeleteFile.
        /// </summary>
        internal bool RefreshState()
        {
            ProviderStateFile providerState = new ProviderStateFile(GetType().FullName);
            return providerState.Delete();
        }

        public string AdditionalDataFolder
        {
            get
            {
                // For Name 'X' this gives '<CommonDataFolderPath>\Provider Data\X';
                // AdditionalSharedDataFolder uses '_Shared\<shareName>' in place of the name.
                return string.Format("{0}\\Provider Data\\{1}",
                    TouchpointAnalyticsClientConstants.CommonDataFolderPath, Name);
            }
        }

        public string AdditionalSharedDataFolder(string shareName)
        {
            return string.Format("{0}\\Provider Data\\_Shared\\{1}", TouchpointAnalyticsClientConstants.CommonDataFolderPath, shareName);
        }

        public string ProviderDataSourceFolder
        {
            get
            {
                // Same layout under the data source base: '<base>\Provider Data Sources\X', with
                // '_Shared\<shareName>' for shared folders.
                return string.Format("{0}\\Provider Data Sources\\{1}",
                    BaseProviderDataSourcePath, Name);
            }
        }

        public string SharedProviderDataSourceFolder(string shareName)
        {
            return string.Format("{0}\\Provider Data Sources\\_Shared\\{1}",
                        BaseProviderDataSourcePath, shareName);
        }

        /// <summary>
        /// Merges saved state, the new list and the latest real-time entries through
        /// DataClassUtils.CombineEntries: the merge's ToWrite list becomes the new state, and its
        /// ToReturn list plus every real-time entry is collected. An absent or empty state file
        /// counts as an empty list, and a null real-time list is treated as empty.
        /// </summary>
        protected void MergeAndCollectDataclasses<T>(List<T> dataclasses, List<T> rtDataclasses, ProviderStateFile stateFile, IDataClassCollector collector)
            where T : DataClass, IDetectable, IComparable
        {
            CollectProviderInfo(dataclasses);

            if (rtDataclasses == null)
            {
                rtDataclasses = new List<T>();
            }

            //get current state
            List<T> currentState =
                (List<T>)DataClassUtils.DeserializeArray<T>(stateFile.ReadFile()) ?? new List<T>();

            //get last state of RT detected classes
            List<T> currentRTState = DataClassUtils.GetLastRealTimeClasses(rtDataclasses, "detected");

            // do comparison/filter/merge
            MergedLists<T> mergedLists = DataClassUtils.CombineEntries(currentState, dataclasses, currentRTState);

            // reset date of unplugged elements
            mergedLists.ToReturn.ForEach(dc =>
            {
                // Entries reported as missing are stamped with this run's time before they are
                // collected.
                if (dc.Detected == "missing")
                {
                    dc.DateTime = DateTime.Now;
                }
            });

            // save entries in state file
            if (mergedLists.ToWrite.Count > 0)
                stateFile.WriteToFile(JsonConvert.SerializeObject(mergedLists.ToWrite));
            else
                stateFile.WriteToFile(string.Empty);

            //collect
            LOG.Debug($"Before merging real-time events : [{mergedLists.ToReturn.Count}]");

            // Just above, an empty ToWrite list writes an empty string, which makes
            // ProviderStateFile schedule the file for deletion. Union yields merged entries first
            // and drops real-time entries equal to one already yielded, by T's Equals and
            // GetHashCode.
            foreach (T dc in mergedLists.ToReturn.Union(rtDataclasses) ?? Enumerable.Empty<T>())
            {
                collector.Collect(this, dc, true);
            }
        }

        /// <summary>
        /// Same flow without real-time data: CombineEntries sees only saved state and the new list,
        /// ToWrite is saved (or the file is scheduled for deletion when it is empty), and all of
        /// ToReturn is collected.
        /// </summary>
        protected void MergeAndCollectDataclasses<T>(List<T> dataclasses, ProviderStateFile stateFile, IDataClassCollector collector)
            where T : DataClass, IDetectable
        {
            CollectProviderInfo(dataclasses);

            //get current state
            List<T> currentState =
                (List<T>)DataClassUtils.DeserializeArray<T>(stateFile.ReadFile()) ?? new List<T>();

            // do comparison/filter/merge
            MergedLists<T> mergedLists = DataClassUtils.CombineEntries(currentState, dataclasses);

            // reset date of unplugged elements
            mergedLists.ToReturn.ForEach(dc =>
            {
                if (dc.Detected == "missing")
                {
                    dc.DateTime = DateTime.Now;
                }
            });

            // save entries in state file
            if (mergedLists.ToWrite.Count > 0)
                stateFile.WriteToFile(JsonConvert.SerializeObject(mergedLists.ToWrite));
            else
                stateFile.WriteToFile(string.Empty);

            // collect
            mergedLists.ToReturn.ForEach(dataclass =>
            {
                collector.Collect(this, dataclass, true);
            });
        }

        /// <summary>
        /// Tracks a single saved object. It saves and collects newDataclass when nothing is saved,
        /// or when it is non-null and not Equals to the saved one, so an unchanged object is
        /// neither rewritten nor collected again.
        /// </summary>
        protected void CollectIfNew<T>(T newDataclass, ProviderStateFile stateFile, IDataClassCollector collector)
            where T : DataClass
        {
            CollectProviderInfo(newDataclass);

            //get current state
            T currentState = DataClassUtils.DeserializeFromJson<T>(stateFile.ReadFile());

            //compare
            if (currentState == null || (newDataclass != null && !newDataclass.Equals(currentState)))
            {
                // save entries in state file
                stateFile.WriteToFile(JsonConvert.SerializeObject(newDataclass));

                // collect
                collector.Collect(this, newDataclass, true);
            }
        }

        /// <summary>
        /// Collects only entries absent from the saved state, after removing duplicates by Equals
        /// and treating null as empty. The whole current list replaces the state only if something
        /// is new: with state [A,B] and input [B,C], C is collected and the state becomes [B,C];
        /// input [B] collects nothing and keeps [A,B].
        /// </summary>
        protected void CollectOnlyNewDataclasses<T>(List<T> dataclasses, ProviderStateFile stateFile, IDataClassCollector collector)
            where T : DataClass
        {
            dataclasses = dataclasses?.Distinct()?.ToList() ?? new List<T>();
            CollectProviderInfo(dataclasses);

            //get current state
            List<T> currentState =
                (List<T>)DataClassUtils.DeserializeArray<T>(stateFile.ReadFile()) ?? new List<T>();

            // extract entries present in dataclasses and not in currentState
            List<T> lastNewDataClasses = dataclasses.Except(currentState).ToList();

            // save entries in state file
            if (lastNewDataClasses.Count > 0)
                stateFile.WriteToFile(JsonConvert.SerializeObject(dataclasses));

            // collect
            lastNewDataClasses.ForEach(dataclass =>
            {
                collector.Collect(this, dataclass, true);
            });
        }

        /// <summary>
        /// Collects saved entries that are no longer present (matched by ID), then all current
        /// ones, and saves the current list. With state [1,2] and input [2], 1 is collected as
        /// missing with the current time, 2 is collected, and the state becomes [2], so 1 is
        /// reported missing only once.
        /// </summary>
        protected void CollectCurrentAndMissingDataClasses<T>(List<T> dataclasses, ProviderStateFile stateFile, IDataClassCollector collector)
            where T : DataClass, IDetectable
        {
            CollectProviderInfo(dataclasses);

            // get current state
            List<T> currentState =
                (List<T>)DataClassUtils.DeserializeArray<T>(stateFile.ReadFile()) ?? new List<T>();

            // extract entries present in currentState but not in dataclasses
            List<T> missingDataClass = new List<T>();

            foreach (T currentElement in currentState)
            {
                if (dataclasses.FirstOrDefault(dataclass => dataclass.ID == currentElement.ID) == null)
                {
                    currentElement.Detected = "missing";
                    currentElement.DateTime = DateTime.Now;
                    missingDataClass.Add(currentElement);
                }
            }

            missingDataClass.AddRange(dataclasses);

            // collect
            missingDataClass.ForEach(dataclass =>
            {
                // Here collection happens before the state is overwritten.
                collector.Collect(this, dataclass, true);
            });

            // save entry in state file
            stateFile.WriteToFile(JsonConvert.SerializeObject(dataclasses));
        }

        /// <summary>
        /// Collects every non-null entry without reading or writing state; a null list collects
        /// nothing. CollectDataClasses does the same for types that are not IDetectable.
        /// </summary>
        protected void CollectDetectableDataClasses<T>(List<T> dataclasses, IDataClassCollector collector)
            where T : DataClass, IDetectable
        {
            CollectProviderInfo(dataclasses);

            // collect all in detected state
            foreach (T dataclass in dataclasses ?? Enumerable.Empty<T>())
            {
                if (dataclass != null)
                    collector.Collect(this, dataclass, true);
            }
        }

        protected void CollectDataClasses<T>(List<T> dataclasses, IDataClassCollector collector)
            where T : DataClass
        {
            CollectProviderInfo(dataclasses);

            // collect all in detected state
            foreach (T dataclass in dataclasses ?? Enumerable.Empty<T>())
            {
                if (dataclass != null)
                    collector.Collect(this, dataclass, true);
            }
        }

        /// <summary>
        /// Saves and collects only when the list has at least one entry; a null or empty list
        /// leaves the state file untouched.
        /// </summary>
        protected void CollectAndSaveInProviderState<T>(List<T> dataclasses, ProviderStateFile stateFile, IDataClassCollector collector, string textToWrite)
            where T : DataClass
        {
            CollectProviderInfo(dataclasses);

            if (dataclasses != null && dataclasses.Count > 0)
            {
                // Skipping empty text keeps the saved state, since WriteToFile with empty text
                // schedules the file for deletion.
                if (!string.IsNullOrEmpty(textToWrite))
                {
                    // save entry in state file
                    stateFile.WriteToFile(textToWrite);
                }
                foreach (T dataclass in dataclasses)
                {
                    if (dataclass != null)
                        collector.Collect(this, dataclass, true);
                }
            }
        }

        /// <summary>
        /// Empty textToWrite leaves the existing state file in place.
        /// </summary>
        protected void SaveInProviderState(ProviderStateFile stateFile, string textToWrite)
        {
            if (DataClassCollected > 0)
            {
                CollectProviderInfo(DataClassCollected);
            }
            else
            {
                CollectProviderInfo(0);
            }
            // save entry in state file
            if (!string.IsNullOrEmpty(textToWrite))
            {
                stateFile.WriteToFile(textToWrite);
            }
        }
    }
}
