/*
 * Stores one provider's device-event records as Base64 lines in day-named .csv files under a
 * provider folder, then collects them back decoded. Past days' folders are scheduled for deletion
 * once they have been read. SaveEntry appends to the single .csv in the current day's folder.
 * GetEntries walks every day folder; for today it moves the live file aside, under the same lock
 * SaveEntry takes, before reading it. Separately, the class keeps an encrypted JSON baseline list
 * in snapshot.json and can compute that file's SHA-256. Static helpers read PnP device properties
 * through WMI.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
    using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
    using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
    using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Management;
    using log4net;
    using System.Security.Cryptography;

    public class PnPMonitorHelper
    {
        private static ILog LOG = LogManager.GetLogger(typeof(PnPMonitorHelper));

        public const string TIMER_EVENT = "timetriggered";
        private const string FILE_EXTENSION = ".csv";
        private const string TEMP_FILE_EXTENSION = ".tmp";
        /// <summary>
        /// This is the format for the day subfolder name. GetEntries formats the current local time
        /// with the same value to recognise today's folder, so saving and reading must share one
        /// format.
        /// </summary>
        private readonly string _dateFormat;
        private readonly string _provider;
        private const string DEFAULT_DATETIME_FORMAT = "yyyyMMdd";
        /// <summary>
        /// One SHA256 instance is created per helper and reused by every GetFileHash call.
        /// </summary>
        SHA256 Sha256 = SHA256.Create();
        /// <summary>
        /// The baseline file sits in the provider folder beside the day folders. GetEntries
        /// enumerates only directories, so it never reads this file as an entry.
        /// </summary>
        private string BASELINE_FULLPATH => Path.Combine(BaseFolder, "snapshot.json");
        public string BaseFolder => Path.Combine(TouchpointAnalyticsClientConstants.ProviderDataFolderPath, _provider);

        /// <summary>
        /// Without a format, day folders are named yyyyMMdd, giving one folder per calendar day.
        /// </summary>
        public PnPMonitorHelper(string providerName)
        {
            _provider = providerName;
            _dateFormat = DEFAULT_DATETIME_FORMAT;
        }

        public PnPMonitorHelper(string providerName, string dateFormat)
        {
            _provider = providerName;
            _dateFormat = dateFormat;
        }

        /// <summary>
        /// Appends one encoded entry to today's file. It returns false only when a file-system step
        /// throws; skipped or empty input still returns true.
        /// </summary>
        public bool SaveEntry(string toSave)
        {
            LOG.Debug(" Saving " + _provider + " event ...");
            // Base64 text contains no line breaks, so each saved entry occupies exactly one line.
            // GetEntries relies on this when it splits files by line.
            var encodedString = GetEncodedString(toSave);
            if (string.IsNullOrEmpty(encodedString))
            {
                // Null or empty input writes nothing and is reported as success.
                return true; // not an error case 
            }

            var currentDateFolder = Path.Combine(BaseFolder, DateTime.Now.ToString(_dateFormat));
            // Locking on the provider name string serialises this write with the file swap in
            // GetEntriesForToday. That holds for callers that lock the same string object.
            lock (_provider)
            {
                LOG.Debug("acquire lock success ");
                DirectoryInfo directory = new DirectoryInfo(currentDateFolder);

                try
                {
                    if (!directory.Exists)
                    {
                        directory.Create();

                        var newFile = Guid.NewGuid() + FILE_EXTENSION;
                        // The first save of a day creates the folder together with one GUID-named
                        // .csv that holds the first entry.
                        File.WriteAllText(Path.Combine(currentDateFolder, newFile), encodedString); // Create new normal file
                    }
                    else
                    {
                        var files = Directory.GetFiles(currentDateFolder, "*" + FILE_EXTENSION);
                        // With more than one .csv in the folder, the entry is not written, yet the
                        // method still returns true after the warning.
                        if (files.Length > 1)
                        {
                            LOG.Warn("Unexpected number of temporary files found for " + _provider + ".");
                        }
                        else if (files.Length == 0)
                        {
                            // An existing folder with no .csv arises, for example, after
                            // GetEntriesForToday has moved the file to a .tmp. A fresh GUID file
                            // is started so later saves append to it.
                            LOG.Warn("Found an empty directory for " + _provider);
                            var newFile = Guid.NewGuid() + FILE_EXTENSION;
                            File.WriteAllText(Path.Combine(directory.FullName, newFile), encodedString);
                        }
                        else
                        {
                            var currentFile = files[0];
                            // The line break goes before the new entry, so a file holding entries
                            // A and B reads "A", newline, "B", with no trailing empty line.
                            File.AppendAllText(currentFile, Environment.NewLine);
                            File.AppendAllText(currentFile, encodedString);
                        }
                    }
                }
                catch (Exception e)
                {
                    LOG.Warn($"Exception persisting PnPEvent[{_provider}] : {e.Message}");
                    return false;
                }
            }
            LOG.Debug("Write Success");
            return true;
        }

        /// <summary>
        /// Gathers every stored entry across day folders and returns them Base64-decoded. When
        /// deleteFiles is true, it consumes the data: past days' folders and empty folders are
        /// scheduled for deletion, and today's file is moved aside before reading. When it is
        /// false, the files stay in place.
        /// </summary>
        public List<string> GetEntries(bool deleteFiles = true)
        {
            var todaysDateFolder = DateTime.Now.ToString(_dateFormat);
            var entries = new List<string>();

            try
            {
                // If BaseFolder does not exist, the enumeration throws. The outer catch then
                // yields an empty list.
                var subDirectories = Directory.EnumerateDirectories(BaseFolder);
                if (subDirectories != null && subDirectories.Count() > 0)
                {
                    foreach (var directoryPath in subDirectories)
                    {
                        DirectoryInfo directoryInfo = new DirectoryInfo(directoryPath);

                        var allFiles = Directory.GetFiles(directoryPath, "*" + FILE_EXTENSION);
                        // A folder with no .csv holds nothing to read, and it is only scheduled
                        // for deletion when deleteFiles is true.
                        if (allFiles.Length == 0) // No file found , an empty directory hence delete the directory
                        {
                            var msg = $@"No sample file found for {directoryPath}. Folder will be deleted.";
                            LOG.Info(msg);
                            if (deleteFiles)
                            {
                                FileVersioning.Instance.ScheduleDirectoryForDeletion(directoryInfo);
                            }
                        }
                        else if (directoryInfo.FullName.Contains(todaysDateFolder))
                        {
                            // Take current file
                            entries.AddRange(GetEntriesForToday(allFiles[0], deleteFiles));
                        }
                        else
                        {
                            // For a past day, only the first .csv is read, since SaveEntry keeps
                            // at most one per folder.
                            var file = allFiles[0];
                            try
                            {
                                LOG.Debug($"{directoryPath} [getting entries]");
                                entries.AddRange(File.ReadAllLines(file));
                            }
                            catch (Exception e)
                            {
                                var msg = $"File Read Exception for {directoryPath} : {e.Message}; deleting folder";
                                LOG.WarnFormat(msg);
                                if (deleteFiles)
                                {
                                    FileVersioning.Instance.ScheduleDirectoryForDeletion(directoryInfo);
                                }
                                // An unreadable past-day file costs its whole folder when
                                // deleteFiles is true, and the loop moves on to the next folder.
                                continue;
                            }

                            if (deleteFiles)
                            {
                                // Deletion of the folder is scheduled only after its lines have
                                // been read into entries.
                                FileVersioning.Instance.ScheduleDirectoryForDeletion(directoryInfo);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception here stops the walk, but the entries gathered so far are still
                // decoded and returned.
                LOG.Warn("General exception; retriving value : " + e.Message);
            }

            LOG.Info($"Colected [{entries.Count}] hot-plug entries");
            return DecodedEntries(entries);
        }

        /// <summary>
        /// When useTemp is true, the live file is copied to a GUID-named .tmp and the original is
        /// deleted, inside the lock SaveEntry uses. A concurrent save then finds no .csv and starts
        /// a new file, so no entry lands in a file being read. The .tmp is read outside the lock
        /// and then deleted. When useTemp is false, the file is read in place. If the copy or
        /// delete fails, nothing is returned for today.
        /// </summary>
        private List<string> GetEntriesForToday(string currentFile, bool useTemp)
        { // Called only from get entry
            LOG.Info("Getting entries for today");
            var entries = new List<string>();
            var directoryName = Path.GetDirectoryName(currentFile);

            String nextTempName = Guid.NewGuid() + TEMP_FILE_EXTENSION;
            var tempFileName = Path.Combine(directoryName, nextTempName);

            if (useTemp)
            {
                lock (_provider)
                {
                    LOG.Info("Lock acquired : success");
                    try
                    {
                        FileSystemUtils.CopyTo(currentFile, tempFileName, overwrite: true);
                        FileSystemUtils.DeleteFile(currentFile);
                    }
                    catch (Exception e)
                    {
                        LOG.Warn("Exception renaming file : " + e.Message);
                        return entries;
                    }
                }
            }
            LOG.Info("Out of critical section : Lock released");

            try
            {
                // If reading fails, the .tmp is left on disk and today's entries are not returned.
                entries.AddRange(FileSystemUtils.ReadLines(useTemp ? tempFileName : currentFile));
                if (useTemp) // Delete temp only if used temp
                {
                    LOG.Info("Deleting temp file ... ");
                    FileSystemUtils.DeleteFile(tempFileName);
                }
            }
            catch (Exception e)
            {
                LOG.Info("Unable to add get events for today : " + e.Message);
            }

            return entries;
        }

        /// <summary>
        /// Serialises the list with Json.NET, encrypts it, and overwrites snapshot.json. A null
        /// list writes nothing. When FileSystemUtils.CreateFolder reports failure, nothing is
        /// saved. Exceptions from the final write are not caught here.
        /// </summary>
        public void SaveBaseLine<T>(List<T> baseLine)
        {
            LOG.Info($"Saving [{baseLine?.Count} {typeof(T).Name}] baseline");
            if (baseLine != null)
            {
                var baseLineAsJsonString = JsonConvert.SerializeObject(baseLine);
                var encryptedString = GetEncryptedString(baseLineAsJsonString);
                if (FileSystemUtils.CreateFolder(new FileInfo(BASELINE_FULLPATH)))
                {
                    LOG.Debug("Save at " + BASELINE_FULLPATH);
                    File.WriteAllText(BASELINE_FULLPATH, encryptedString);
                }
                else
                {
                    LOG.Warn("!Cannot save!");
                }
            }
            else
            {
                LOG.Warn("Nothing to save");
            }
        }

        /// <summary>
        /// Reverses SaveBaseLine. A missing or unreadable file becomes an empty string, which
        /// decrypts to empty. Any read, decrypt or deserialisation failure, or a null result,
        /// yields an empty list, never null.
        /// </summary>
        public List<T> GetBaseLine<T>()
        {
            LOG.Info($"Reading baseline ...");
            var encryptedString = string.Empty;
            try
            {
                encryptedString = File.ReadAllText(BASELINE_FULLPATH);
            }
            catch (Exception e)
            {
                LOG.Warn($"cannot get baseline {e.Message}");
            }
            var decryptedString = GetDecryptedString(encryptedString);
            List<T> baseline = null;
            try
            {
                baseline = JsonConvert.DeserializeObject<List<T>>(decryptedString);
            }
            catch (Exception e)
            {
                LOG.Warn($"Error getting baseline : {e.Message}");
            }
            LOG.Debug($"found [{baseline?.Count}] entries in baseline {BASELINE_FULLPATH}");
            return baseline ?? new List<T>(); // assuming this would take care of null pointer exceptions
        }

        /// <summary>
        /// This method and the three conversion methods below share one pattern: null or empty
        /// input returns an empty string without calling CryptoUtils.
        /// </summary>
        public string GetEncryptedString(string input)
        {
            if (!string.IsNullOrEmpty(input))
            {
                return CryptoUtils.EncryptString(input);
            }
            return string.Empty;
        }

        /// <summary>
        /// Each stored line is decoded. Lines that decode to an empty string, such as blank lines,
        /// are dropped, so the result can be shorter than the input.
        /// </summary>
        private List<string> DecodedEntries(List<string> entries)
        {
            var decodedList = new List<string>();
            foreach (var entry in entries ?? Enumerable.Empty<string>())
            {
                String decoded = GetDecodedString(entry);
                if (!string.IsNullOrEmpty(decoded))
                {
                    decodedList.Add(decoded);
                }
            }
            return decodedList;
        }

        public string GetDecryptedString(string input)
        {
            if (!string.IsNullOrEmpty(input))
            {
                return CryptoUtils.DecryptString(input);
            }
            return string.Empty;
        }

        public string GetEncodedString(string input)
        {
            if (!string.IsNullOrEmpty(input))
            {
                return CryptoUtils.Base64Encode(input);
            }
            return string.Empty;
        }

        public string GetDecodedString(string input)
        {
            if (!string.IsNullOrEmpty(input))
            {
                return CryptoUtils.Base64Decode(input);
            }
            return string.Empty;
        }

        /// <summary>Gets device properties.</summary>
        ///
        /// <param name="obj">            The object.</param>
        /// <param name="propertyKey">    The property key.</param>
        ///
        /// <returns>The device properties.</returns>
        public static Dictionary<string, object> GetDeviceProperties(ManagementBaseObject obj, string propertyKey)
        {
            // An empty key returns an empty dictionary without any WMI call. Otherwise the call is
            // delegated to the array overload with a single key.
            if (!string.IsNullOrEmpty(propertyKey))
            {
                LOG.Debug("Getting value for property " + propertyKey);
                return GetDeviceProperties(obj, new string[] { propertyKey });
            }
            LOG.Info("No key found to get property value");
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Reads the requested keys from the device through the WMI GetDeviceProperties method. The
        /// result maps each returned keyname to its data. Failures are logged and written to the
        /// event log, and they return whatever was collected so far, possibly nothing.
        /// </summary>
        public static Dictionary<string, object> GetDeviceProperties(ManagementBaseObject obj, string[] propertyKeys)
        {
            LOG.Info("Getting device properties");

            var properties = new Dictionary<string, object>();
            ManagementObject targetDevice;

            try
            {
                // The WMI method can only be invoked on a ManagementObject, so the base object is
                // converted first. If that fails, the empty dictionary is returned.
                targetDevice = GetObjFromManagementbaseObject(obj);
            }
            catch (Exception e)
            {
                var msg = "Cannot get corresponding ManagementObject : " + e.Message;
                LOG.Info(msg);
                EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information, WindowsEventCodes.PnPDevice_Wmi);
                return properties;
            }
            try
            {
                if (targetDevice != null)
                {
                    // pValues is only a placeholder. InvokeMethod writes the method's out
                    // parameters back into paramList, replacing paramList[1] with the returned
                    // property objects.
                    object pValues = new object(); // will contain the output of the method i.e. device properties
                    object[] paramList = { propertyKeys, pValues };
                    uint result = (uint)targetDevice.InvokeMethod("GetDeviceProperties", paramList);
                    // A non-zero return value from the WMI method is treated as failure and leaves
                    // the dictionary empty.
                    if (result == 0)
                    {
                        ((ManagementBaseObject[])paramList[1]).ToList().ForEach((p) =>
                        {
                            // A repeated keyname makes Add throw. The general catch below then
                            // returns the entries added before it.
                            properties.Add(p.GetPropertyValue("keyname").ToString(), p.GetPropertyValue("data"));
                        });
                    }
                    else
                    {
                        EventLogUtils.WriteEntryInEvents($"method returned {result} value while trying to get device parent", EventLogEntryType.Information, WindowsEventCodes.PnPDevice_Wmi);
                        LOG.Warn("Cannot get device properties");
                    }
                }
            }
            catch (ManagementException e)
            {
                var msg = "An error occurred while trying to execute the WMI method: " + e.Message;
                LOG.Info(msg);
                EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information, WindowsEventCodes.PnPDevice_Wmi);
            }
            catch (Exception e)
            {
                var msg = e.Message + " while trying to get device property";
                LOG.Info(msg);
                EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information, WindowsEventCodes.PnPDevice_Wmi);
            }
            LOG.Debug("Get device properties : " + ((properties.Count > 0) ? "Success" : "Failed"));

            return properties;
        }

        private static ManagementObject GetObjFromManagementbaseObject(ManagementBaseObject bObj)
        {
            try
            {   // magic to convert ManagementBaseObject to ManagementObject
                // Reads the private _wbemObject field of the base object. It then calls the
                // non-public static GetBaseObject with that field and a new ManagementScope to
                // obtain a ManagementObject that wraps the same WMI object.
                return (ManagementObject)typeof(ManagementBaseObject).GetMethod("GetBaseObject", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).
                    Invoke(null, // static metod expecting null last argument on .NET 3.5 and older 
                    new object[] { typeof(ManagementBaseObject).GetField("_wbemObject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                           .GetValue(bObj), new ManagementScope() });
            }
            catch (Exception e)
            {
                throw e;// Probably the binding of the core assembly has changed
            }
        }

        /// <summary>
        /// Only the first hardware ID is used. A null or empty array gives null.
        /// </summary>
        public static string GetDeviceHardwareId(string[] hardwareIds)
        {
            if (hardwareIds != null && hardwareIds.Length > 0)
            {
                return hardwareIds[0];
            }
            return null;
        }

        public static string GetDeviceHardwareId(object property)
        {
            if (property == null)
            {
                return null;
            }
            // A property value that is not a string[] makes this cast throw an
            // InvalidCastException.
            return GetDeviceHardwareId((string[])property);
        }

        /// <summary>
        /// Hashes snapshot.json so callers can tell whether the baseline changed. If the file is
        /// missing or unreadable, the result is an empty string.
        /// </summary>
        public string GetFileHash()
        {
            var hashString = string.Empty;
            try
            {
                using (FileStream fs = File.OpenRead(BASELINE_FULLPATH))
                {
                    // BitConverter writes uppercase hex pairs joined by hyphens. For example,
                    // bytes 0xAB 0x01 give "AB-01", so the 32-byte SHA-256 digest becomes a
                    // 95-character string.
                    hashString = BitConverter.ToString(Sha256.ComputeHash(fs));
                }
            }
            catch (Exception e)
            {
                LOG.Warn($"<{e.Message}>");
            }
            return hashString;
        }
    }
}
