/*
 * Reads and writes INI-style settings, with one shared parser per path and the raw file text
 * cached in memory per path. ForFile hands out the shared parser. Each read reparses the cached
 * text into the parser's key table, so all parsers of a path see the latest saved text without
 * touching the disk. A write updates the table, rebuilds the whole file text, and stores it in the
 * cache and on disk before updating the stored hash. _FILE_CONTENTS also serves as the lock for
 * loading, reading and saving, and RefreshCache drops the cached texts so the disk is read again.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class IniParser
    {
        private readonly string _iniFilePath;

        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(IniParser));

        /// <summary>
        /// Keyed by the exact path string, so two spellings of one file get two parsers and two
        /// cache entries.
        /// </summary>
        private static readonly Dictionary<string, IniParser> _FILE_PARSERS = new Dictionary<string, IniParser>();

        /// <summary>
        /// Key of the settings table. Being a struct, it compares by value, so lookups must match
        /// section and key exactly, including case.
        /// </summary>
        private struct SectionPair
        {
            public string Section;
            public string Key;
        }

        /// <summary>
        /// Shared by every parser and also used as a lock. The lock is reentrant, so LoadData
        /// taking it again inside GetSetting does not block.
        /// </summary>
        internal static readonly Dictionary<string, string> _FILE_CONTENTS = new Dictionary<string, string>();

        public static IniParser ForFile(string iniPath)
        {
            lock (_FILE_PARSERS)
            {
                if (!_FILE_PARSERS.TryGetValue(iniPath, out IniParser iniParser))
                {
                    iniParser = new IniParser(iniPath);
                    _FILE_PARSERS[iniPath] = iniParser;
                }
                return iniParser;
            }
        }

        internal static void RefreshCache()
        {
            LOG.Info("Refreshing Cache");

            lock (_FILE_PARSERS)
            {
                // Works on a copy of the paths while the dictionary entries are replaced.
                var iniFilePaths = new List<string>(_FILE_PARSERS.Keys);

                iniFilePaths.ForEach(path =>
                {
                    lock (_FILE_CONTENTS)
                    {
                        // Removing the text first makes the new parser read the file from disk.
                        // Callers still holding an older parser also pick up that fresh text on
                        // their next read, since they reparse the shared cache.
                        _FILE_CONTENTS.Remove(path);
                    }
                    _FILE_PARSERS[path] = new IniParser(path);
                });
            }
        }

        private readonly Hashtable _keyPairs = new Hashtable();

        private IniParser(string iniPath)
        {
            this._iniFilePath = iniPath;
            LoadData();
        }

        /// <summary>
        /// Rebuilds _keyPairs from the cached text and reads the disk only when no text is cached.
        /// A missing file caches "", so a file created on disk later stays unseen until
        /// RefreshCache.
        /// </summary>
        private void LoadData()
        {
            lock (_FILE_CONTENTS)
            {
                _keyPairs.Clear();

                if (!_FILE_CONTENTS.TryGetValue(this._iniFilePath, out string iniFileContents))
                {
                    LOG.DebugFormat("Loaded {0} from disk, will cache it in memory", this._iniFilePath);
                    iniFileContents = File.Exists(_iniFilePath) ? File.ReadAllText(_iniFilePath) : "";
                    _FILE_CONTENTS[this._iniFilePath] = iniFileContents;
                }

                string sectionName = null;
                var iniFileReader = new StringReader(iniFileContents);
                String currentLine = iniFileReader.ReadLine();

                while (currentLine != null)
                {
                    currentLine = currentLine.Trim();

                    if (currentLine != "")
                    {
                        if (currentLine.StartsWith("[") && currentLine.EndsWith("]"))
                        {
                            sectionName = currentLine.Substring(1, currentLine.Length - 2);
                        }
                        else
                        {
                            // Splits on the first '=' only, so "url=a=b" gives key "url" and value
                            // "a=b". Nothing is trimmed around '=', so "a = b" gives key "a " and
                            // value " b". A line without '=' is stored with a null value, which
                            // the readers treat as absent.
                            var entry = currentLine.Split(new char[] { '=' }, 2);
                            SectionPair sectionPair;
                            string value = null;

                            // Keys that come before the first section header go under "ROOT".
                            // SaveSettings writes them back under a "[ROOT]" header, which reads
                            // back into the same section.
                            if (sectionName == null)
                                sectionName = "ROOT";

                            sectionPair.Section = sectionName;
                            sectionPair.Key = entry[0];

                            if (entry.Length > 1)
                                value = entry[1];

                            // A repeated section and key makes Hashtable.Add throw
                            // ArgumentException, which propagates out of LoadData and leaves the
                            // table partly filled.
                            _keyPairs.Add(sectionPair, value);
                        }
                    }

                    currentLine = iniFileReader.ReadLine();
                }
                iniFileReader.Close();
            }
        }

        /// <summary>
        /// Reparses on each call, so it sees the latest text saved by any parser of this path; a
        /// missing key gives null.
        /// </summary>
        private string GetSetting(string sectionName, string settingName)
        {
            lock (_FILE_CONTENTS)
            {
                LoadData();
                SectionPair sectionPair;
                sectionPair.Section = sectionName;
                sectionPair.Key = settingName;

                return (String)_keyPairs[sectionPair];
            }
        }

        /// <summary>
        /// A value such as "yes" gives false, not defaultValue; a missing key, or a key with no
        /// '=', gives defaultValue. bool.TryParse accepts "true" and "false" in any letter case.
        /// </summary>
        public bool GetBoolSetting(string sectionName, string settingName, bool defaultValue = false)
        {
            string value = GetSetting(sectionName, settingName);
            if (value != null)
            {
                if (bool.TryParse(value, out bool result))
                    return result;
                else
                    return false;
            }
            return defaultValue;
        }

        /// <summary>
        /// Same rules as above, except that an unparsable value gives null.
        /// </summary>
        public bool? GetBoolSetting(string sectionName, string settingName, bool? defaultValue = null)
        {
            string value = GetSetting(sectionName, settingName);
            if (value != null)
            {
                if (bool.TryParse(value, out bool result))
                    return result;
                else
                    return null;
            }
            return defaultValue;
        }

        /// <summary>
        /// A missing key returns defaultValue, which is int.MinValue unless given. An unparsable
        /// value such as "12a" returns 0.
        /// </summary>
        public int GetIntSetting(string sectionName, string settingName, int defaultValue = int.MinValue)
        {
            string value = GetSetting(sectionName, settingName);
            if (value != null)
            {
                if (Int32.TryParse(value, out var intResult))
                    return intResult;
                else
                    return 0;
            }
            return defaultValue;
        }

        public string GetStringSetting(string sectionName, string settingName, string defaultValue = null)
        {
            string value = GetSetting(sectionName, settingName);
            if (value != null)
            {
                return value;
            }
            return defaultValue;
        }

        private void AddSetting(string sectionName, string settingName, string settingValue)
        {
            // Reloads from the cache first, so the table starts from the last saved text before
            // the one key is replaced.
            this.LoadData();

            SectionPair sectionPair;
            sectionPair.Section = sectionName;
            sectionPair.Key = settingName;

            if (this._keyPairs.ContainsKey(sectionPair))
                this._keyPairs.Remove(sectionPair);

            this._keyPairs.Add(sectionPair, settingValue);
        }

        /// <summary>
        /// A null value saves the file unchanged; it does not remove the key. The change and the
        /// save hold the lock of the readers' reload, so neither sees the other half done.
        /// </summary>
        public void AddSetting(string sectionName, string settingName, object settingValue)
        {
            lock (_FILE_CONTENTS)
            {
                if (settingValue != null)
                {
                    // The stored text comes from ToString, so true is saved as "True", which
                    // GetBoolSetting reads back.
                    AddSetting(sectionName, settingName, settingValue.ToString());
                }

                SaveSettings();
            }
        }

        /// <summary>
        /// Rebuilds the whole file from the table. Sections are written in the order they are first
        /// met while enumerating the Hashtable, which need not match the file's original order.
        /// Each section is followed by its keys and a blank line, with "\r\n" line ends. A key with
        /// a null value is written without '='.
        /// </summary>
        public void SaveSettings()
        {
            LOG.DebugFormat("Saving {0}", this._iniFilePath);
            lock (_FILE_CONTENTS)
            {
                ArrayList sectionList = new ArrayList();

                string settingValueStr = "";
                string settingContentForFile = "";

                foreach (SectionPair sectionPair in this._keyPairs.Keys)
                {
                    if (!sectionList.Contains(sectionPair.Section))
                        sectionList.Add(sectionPair.Section);
                }

                foreach (string section in sectionList)
                {
                    settingContentForFile += "[" + section + "]\r\n";

                    foreach (SectionPair sectionPair in this._keyPairs.Keys)
                    {
                        if (sectionPair.Section == section)
                        {
                            settingValueStr = (String)_keyPairs[sectionPair];

                            if (settingValueStr != null)
                                settingValueStr = "=" + settingValueStr;

                            settingContentForFile += sectionPair.Key + settingValueStr + "\r\n";
                        }
                    }
                    settingContentForFile += "\r\n";
                }
                try
                {
                    // The cache is updated before the disk write. If the write throws, readers see
                    // the new text while the file keeps the old one, and the hash update is
                    // skipped.
                    _FILE_CONTENTS[this._iniFilePath] = settingContentForFile;

                    FileVersioning.Instance.SetString(new FileInfo(this._iniFilePath), settingContentForFile);

                    HashStore.Instance.UpdateHash(this._iniFilePath);
                }
                catch (Exception e)
                {
                    LOG.Error("Unable to save ini file", e);
                }
            }
        }

        /// <summary>
        /// Readers reparse the emptied cache entry and so get their default values from then on.
        /// </summary>
        public void Reset()
        {
            lock (_FILE_CONTENTS)
            {
                LOG.DebugFormat("Resetting {0}", this._iniFilePath);
                _FILE_CONTENTS[this._iniFilePath] = "";

                if (File.Exists(this._iniFilePath))
                {
                    File.Delete(this._iniFilePath);
                }

                FileVersioning.Instance.SetString(new FileInfo(this._iniFilePath), "");

                HashStore.Instance.UpdateHash(this._iniFilePath);
            }
        }
    }
}
