/*
 * Keeps a process-wide list of graphics vendor records in a static field and mirrors it to a JSON
 * file stored as Base64 text under the common data folder. Most public paths reload the list from
 * that file, change it in memory, then write it back. Reads and writes take one static lock shared
 * by all instances. The interface members are explicit and forward to private methods. Other
 * methods decide whether vendor data must be collected again, either because a record rebuilt from
 * the installed vendor library no longer matches the stored one or because a provider's
 * working-status check returns true.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Graphic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    public class GraphicsManufacturerHelper : IGraphicsManufactureFileInfo, IGraphicsManufacturerHelper
    {
        /// <summary>
        /// Retry window in days handed to WorkingStatusResponsibility; the constructor takes it
        /// from the configuration key, or uses 30 when the key yields no value.
        /// </summary>
        private readonly int _maxTimeInDays;
        private static readonly ILog LOG = LogManager.GetLogger(typeof(GraphicsManufacturerHelper));

        /// <summary>
        /// Shared by every instance and replaced rather than cleared on reload, reset and save, so
        /// a reference handed out earlier can point at an older list.
        /// </summary>
        private static List<GraphicManufacturerInfo> _storedManufacturersInfo = new List<GraphicManufacturerInfo>();
        /// <summary>
        /// Guards file reads, writes and deletion; being a Monitor lock, it lets DeleteFile call
        /// ReadDeserializeObject while already holding it on the same thread.
        /// </summary>
        private static readonly object _fileMutex = new object();

        public FileInfo ManufacturesFileFullName
        {
            get
            {
                // A new FileInfo is built on each access, so Exists reflects the disk at that
                // moment rather than a cached object.
                FileInfo fileInfo = new FileInfo(string.Format(@"{0}\Provider Data\GraphicManufacturers\ManufacturesInfo.json", TouchpointAnalyticsClientConstants.CommonDataFolderPath));
                fileInfo.Refresh();
                return fileInfo;
            }
        }

        public List<GraphicManufacturerInfo> GraphicManufacturers
        {
            get
            {
                // Reloads first, then returns the shared list itself, not a copy, so edits by the
                // caller change what later saves write out.
                ReadDeserializeObject();
                return _storedManufacturersInfo;
            }
        }

        public GraphicsManufacturerHelper()
        {
            _maxTimeInDays = TaConfigurationFile.Instance.ReadInt("GraphicsInfoProcss.RetryCollectionInDays") ?? 30;
            ReadDeserializeObject();
        }

        void IGraphicsManufactureFileInfo.ReadDeserializeObject()
                => ReadDeserializeObject();
               
        bool IGraphicsManufactureFileInfo.StoreSerializeString()
                => StoreSerializeString();

        bool IGraphicsManufactureFileInfo.FlusInfo()
        {
            try
            {
                // Empties the file and the in-memory list, so the next save does not write the
                // old entries back.
                _storedManufacturersInfo = new List<GraphicManufacturerInfo>();
                // The file stays in place with empty content, which ReadDeserializeObject treats
                // as nothing to load. Returns the write result; any exception is logged and yields
                // false.
                return FileSystemUtils.WriteLine(ManufacturesFileFullName, string.Empty, false, false);
            }
            catch (Exception exc)
            {
                LOG.Info("Error in GraphicManufacturers.FlusInfo().Exception :: " + exc.Message);
            }
            return false;
        }

        void IGraphicsManufactureFileInfo.SaveCurrentManufactureInfo(List<GraphicManufacturerInfo> currentManufacturersInfo)
                => SaveCurrentManufactureInfo(currentManufacturersInfo);

        void IGraphicsManufacturerHelper.SaveCurrentManufactureInfo(List<GraphicManufacturerInfo> currentManufacturersInfo)
            => SaveCurrentManufactureInfo(currentManufacturersInfo);

        /// <summary>
        /// Merges one vendor record into the stored list. Example: stored has "10de" and the
        /// argument has "10DE" with different data by Equals; the stored record is swapped for the
        /// argument, which is flagged BinaryUpdated and has every status entry stamped now with
        /// Status true, then saved. If they are equal and the stored one was flagged, only the flag
        /// is cleared and saved. A null argument skips all of this.
        /// </summary>
        void IGraphicsManufacturerHelper.AppendCurrentManufatureInfo(GraphicManufacturerInfo manufacturerInfo, ref List<GraphicManufacturerInfo> currentManufacturersInfo)
        {

            if (manufacturerInfo != null)
            {
                ReadDeserializeObject();
                // The match here and in the loop below ignores case, and the argument's
                // ManufacturerID must be non-null.
                if (_storedManufacturersInfo.Any(item => item.ManufacturerID?.ToLower() == manufacturerInfo.ManufacturerID.ToLower()))
                {
                    foreach (GraphicManufacturerInfo graphicManufacturerInfo in _storedManufacturersInfo)
                    {
                        if (graphicManufacturerInfo.ManufacturerID?.ToLower() == manufacturerInfo.ManufacturerID.ToLower())
                        {
                            if (!manufacturerInfo.Equals(graphicManufacturerInfo))
                            {
                                // Removing and adding inside the foreach is followed by the break
                                // below, so the enumerator is never advanced after the list
                                // changes.
                                if (_storedManufacturersInfo.Remove(graphicManufacturerInfo))
                                {
                                    manufacturerInfo.BinaryUpdated = true;
                                    foreach (var item in manufacturerInfo?.ManufacturerStatusInfo ?? Enumerable.Empty<WorkingStatusInfo>())
                                    {
                                        item.RecordTime = DateTime.Now;
                                        item.Status = true;
                                    }

                                    _storedManufacturersInfo.Add(manufacturerInfo);
                                    StoreSerializeString();


                                }
                            }
                            else if (graphicManufacturerInfo.BinaryUpdated == true)
                            {
                                graphicManufacturerInfo.BinaryUpdated = false;
                                StoreSerializeString();
                            }
                            break;
                        }
                    }
                }
                else
                {
                    // A new vendor is saved at once, so a later reread of the file keeps it.
                    _storedManufacturersInfo.Add(manufacturerInfo);
                    StoreSerializeString();
                }

            }
            // The ref parameter receives the shared static list, not a copy.
            currentManufacturersInfo = (_storedManufacturersInfo) ?? new List<GraphicManufacturerInfo>();
        }

        /// <summary>
        /// Returns true when no stored data exists, or when the stored record for this exact,
        /// case-sensitive ID differs by Equals from a record rebuilt from the installed library. An
        /// empty ID, an ID with no stored record, or an ID outside the three the switch knows
        /// yields false.
        /// </summary>
        bool IGraphicsManufacturerHelper.GetCollectDataRequired(string manufactureId)
        {
            if (!string.IsNullOrEmpty(manufactureId))
            {
                ReadDeserializeObject();

                if (_storedManufacturersInfo != null && _storedManufacturersInfo.Count > 0)
                {
                    GraphicManufacturerInfo currentGraphicInfo = null;
                    GraphicManufacturerInfo oldGraphicInfo = _storedManufacturersInfo.Where(item => item.ManufacturerID == manufactureId)?.FirstOrDefault();

                    if (oldGraphicInfo != null)
                    {
                        switch (manufactureId)
                        {
                            case "10DE":
                                {
                                    currentGraphicInfo = new GraphicManufacturerInfo { ManufacturerName = "Nvidia", ManufacturerID = "10DE", DllPath = GraphicsDllHelper.NvmlPath };
                                    currentGraphicInfo.Version = GetFileVersion(currentGraphicInfo.DllPath);
                                }
                                break;
                            case "1002":
                                {
                                    currentGraphicInfo = new GraphicManufacturerInfo { ManufacturerName = "AMD", ManufacturerID = "1002" };
                                    // The library variant is picked from the stored path, so a
                                    // record built from the first DLL is compared against that
                                    // same DLL's current version.
                                    if (oldGraphicInfo.DllPath.EndsWith("atiadlxx.dll"))
                                        currentGraphicInfo.DllPath = GraphicsDllHelper.AtiaDllXXDllPath;
                                    else
                                        currentGraphicInfo.DllPath = GraphicsDllHelper.AtiaDllXYDllPath;

                                    currentGraphicInfo.Version = GetFileVersion(currentGraphicInfo.DllPath);
                                }
                                break;
                            case "8086":
                                {
                                    currentGraphicInfo = new GraphicManufacturerInfo { ManufacturerName = "Intel", ManufacturerID = "8086" };
                                    // No DLL path or version is set here; the rebuilt record only
                                    // marks WMI as the data source.
                                    currentGraphicInfo.DataUsingWMI = true;
                                }
                                break;
                            default:
                                return false;
                        }
                        // Whether a new DLL version alone makes this true depends on which fields
                        // GraphicManufacturerInfo.Equals compares.
                        if (currentGraphicInfo != null && !currentGraphicInfo.Equals(oldGraphicInfo))
                            return true;

                    }

                }
                else
                {
                    // An empty stored list, as after a missing or emptied file, means nothing has
                    // been collected yet, so collection is required.
                    return true;
                }
            }
            return false;
        }

        string IGraphicsManufactureFileInfo.GetFileVersion(string filePath)            
            => GetFileVersion(filePath);

        /// <summary>
        /// Saves only on true, which persists the record time and status stamped by the private
        /// overload.
        /// </summary>
        bool IGraphicsManufacturerHelper.CheckWorkingStatusResposibility(string graphicsProviderName, string manufactureId)
        {
            var status = CheckWorkingStatusResposibility(graphicsProviderName, manufactureId);

            if (status) { StoreSerializeString(); }

            return status;
        }

        /// <summary>
        /// Runs the check for every ID without stopping at the first true, so each matching
        /// provider entry gets stamped. The result is true if any ID returned true, and false for a
        /// null or empty set. The file is written once at the end.
        /// </summary>
        bool IGraphicsManufacturerHelper.CheckWorkingStatusResposibility(string graphicsProviderName, HashSet<string> manufactureIds)
        {
            bool status = false;
            foreach (var id in manufactureIds ?? Enumerable.Empty<string>())
            {
                var currentStatus = CheckWorkingStatusResposibility(graphicsProviderName, id);
                if (!status) { status = currentStatus; }
            }

            if (status) { StoreSerializeString(); }
            return status;
        }

        /// <summary>
        /// A FileNotFoundException also counts as success; other failures are logged and return
        /// false.
        /// </summary>
        bool IGraphicsManufactureFileInfo.DeleteFile()
        {
            lock (_fileMutex)
            {
                try
                {
                    if (ManufacturesFileFullName.Exists)
                        ManufacturesFileFullName.Delete();

                    // The in-memory list goes with the file, so the next save does not write the
                    // deleted entries back.
                    _storedManufacturersInfo = new List<GraphicManufacturerInfo>();
                    // With the file gone, this reload leaves the list empty, since
                    // ReadDeserializeObject only replaces the list when it finds content.
                    ReadDeserializeObject();

                    return true;
                }
                catch (FileNotFoundException)
                {
                    LOG.Info($"'{ManufacturesFileFullName.FullName}' file not found.");
                    return true;
                }
                catch (Exception e)
                {
                    LOG.Info(string.Format(@"Exception while deleting file from path '{0}'.Exception : {1}", ManufacturesFileFullName.FullName, e));
                    return false;
                }
            }
        }

        /// <summary>
        /// Reports the in-memory list as compact JSON without reloading from disk; an empty list or
        /// a serialization error gives the fixed fallback text.
        /// </summary>
        public override string ToString()
        {
            try
            {
                if (_storedManufacturersInfo != null && _storedManufacturersInfo.Count > 0)
                {
                    return "Stored Graphics Manufacturer info : " + JsonConvert.SerializeObject(_storedManufacturersInfo, Formatting.None);
                }
            }
            catch (Exception ex)
            {
                LOG.Info($"{ex}");
            }
            return "No Graphics Manufacturer info Found.";
        }

        /// <summary>
        /// Writes the whole list as indented JSON, Base64-encoded, to the file. An empty list
        /// writes nothing and returns false, so emptying the file goes through FlusInfo or
        /// DeleteFile instead. Returns the write result, or false after logging an exception.
        /// </summary>
        private bool StoreSerializeString()
        {
            lock (_fileMutex)
            {
                try
                {
                    if (_storedManufacturersInfo != null && _storedManufacturersInfo.Count > 0)
                    {
                        string json = JsonConvert.SerializeObject(_storedManufacturersInfo, Formatting.Indented);

                        LOG.Info($"Writing to file : {_storedManufacturersInfo.ToString()}");
                        if (!string.IsNullOrEmpty(json))
                        {
                            string encodedData = CryptoUtils.Base64Encode(json);

                            if (!string.IsNullOrEmpty(encodedData))
                                return FileSystemUtils.WriteLine(ManufacturesFileFullName, encodedData, false, false);
                        }

                    }
                }
                catch (Exception exc)
                {
                    LOG.Info("Error in GraphicManufacturers.StoreSerializeData().Exception :: " + exc.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the file's ProductVersion, or an empty string when the path is missing,
        /// unreadable or carries no product version; every exception is swallowed here.
        /// </summary>
        private string GetFileVersion(string filePath)
        {
            try
            {
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(filePath);
                if (fileVersionInfo != null && !string.IsNullOrEmpty(fileVersionInfo.ProductVersion))
                {
                    return fileVersionInfo.ProductVersion;
                }
            }
            catch
            {

            }
            return string.Empty;
        }

        /// <summary>
        /// Replaces the shared list with the file's contents: read the text, Base64-decode it, then
        /// deserialize. When the file is missing, its text is empty, decoding yields nothing, or an
        /// exception hits before the assignment, the current in-memory list is kept. The file
        /// therefore only overrides memory when it has content.
        /// </summary>
        private void ReadDeserializeObject()
        {
            lock (_fileMutex)
            {
                try
                {                
                    ManufacturesFileFullName.Refresh();
                    if (ManufacturesFileFullName.Exists)
                    {
                        string encodedData = FileSystemUtils.ReadLineWithPermission(ManufacturesFileFullName);

                        if (!string.IsNullOrEmpty(encodedData))
                        {
                            string json = CryptoUtils.Base64Decode(encodedData);

                            if (!string.IsNullOrEmpty(json))
                            {
                                // Deserializing the JSON literal null gives a null list, which the
                                // last step of this method turns back into an empty one.
                                _storedManufacturersInfo = JsonConvert.DeserializeObject<List<GraphicManufacturerInfo>>(json);
                                if (_storedManufacturersInfo != null && _storedManufacturersInfo.Count > 0)
                                {
                                    // List.Remove drops only the first null entry it finds.
                                    _storedManufacturersInfo.Remove(null);

                                }
                            }
                        }

                    }
                }
                catch (Exception exc)
                {
                    LOG.Info("Error in GraphicManufacturers.ReadDeserializeObject().Exception :: " + exc.Message);

                }
                _storedManufacturersInfo = _storedManufacturersInfo ?? new List<GraphicManufacturerInfo>();
            }
        }

        /// <summary>
        /// Decides whether a provider should run for one vendor. It defaults to true when there is
        /// no stored data, no record for this exact, case-sensitive ID, no status entries, or no
        /// entry whose name matches the provider ignoring case. Otherwise
        /// WorkingStatusResponsibility decides using the retry window. On true, the entry is
        /// stamped now and set true in memory only; the interface wrappers do the saving.
        /// </summary>
        private bool CheckWorkingStatusResposibility(string graphicsProviderName, string manufactureId)
        {
            bool status = false;
            ReadDeserializeObject();

            if (_storedManufacturersInfo != null && _storedManufacturersInfo.Count > 0)
            {
                GraphicManufacturerInfo manufacturerInfo = _storedManufacturersInfo.Where(value => value.ManufacturerID == manufactureId)?.FirstOrDefault();

                if (manufacturerInfo != null && manufacturerInfo.ManufacturerStatusInfo != null && manufacturerInfo.ManufacturerStatusInfo.Count > 0)
                {

                    var providerStatusInformation = manufacturerInfo.ManufacturerStatusInfo.Where(item => item.Name.ToLower() == graphicsProviderName.ToLower())?.FirstOrDefault();

                    if (providerStatusInformation != null)
                    {
                        var responsibility = new WorkingStatusResponsibility(graphicsProviderName, providerStatusInformation, _maxTimeInDays);
                        status = responsibility.ProcessInformation();

                        if (status)
                        {
                            LOG.Info($"updating last run time and reset to true for {graphicsProviderName}-{manufactureId}");
                            providerStatusInformation.RecordTime = DateTime.Now;
                            providerStatusInformation.Status = true;
                        }
                    }
                    else
                    {
                        LOG.Info($"No previous status found, default to true for {graphicsProviderName}-{manufactureId}");
                        status = true;
                    }

                }
                else
                {
                    LOG.Info($"No previous info found, default to true for {graphicsProviderName}-{manufactureId}");
                    status = true;
                }

            }
            else
            {
                LOG.Info($"No file found, default to true for {graphicsProviderName}-{manufactureId}");
                status = true;
            }
            return status;
        }

        /// <summary>
        /// A null list is ignored. Otherwise the caller's own list becomes the shared list by
        /// reference, so the caller's later edits to it change the stored state. An empty list is
        /// not written out.
        /// </summary>
        private void SaveCurrentManufactureInfo(List<GraphicManufacturerInfo> currentManufacturersInfo)
        {
            if (currentManufacturersInfo != null)
            {
                currentManufacturersInfo.Remove(null);

                _storedManufacturersInfo = currentManufacturersInfo;

                StoreSerializeString();
            }
        }
    }
}
