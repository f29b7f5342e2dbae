/*
 * Keeps a list of records of one runtime type in an encrypted JSON file. It loads the list into
 * memory and rewrites the whole file on each append. Loading can also read gzip archives of
 * earlier content and keep only the records a filter accepts. When the file has grown past a byte
 * limit, an append first moves its content into a timestamped gzip archive, empties the file and
 * reloads it before writing. Once a path is registered in a static map, caches built later for
 * that path share one FileInfo object, and appends lock on it.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects {
    /// <summary>
    /// This object can be serialized into a location and loaded from a location using json
    /// It is used to write file locked data to a file and to keep a resource coherency
    /// </summary>
    internal class SerializedCache {
        protected static readonly ILog LOG = LogManager.GetLogger(typeof(SerializedCache));

        /// <summary>
        /// Temporary files are backed up in such a way that only one file object is kept
        /// </summary>
        protected static readonly Dictionary<string, FileInfo> _tempFiles = new Dictionary<string, FileInfo>();

        /// <summary>
        /// Replaced by the FileInfo that FileVersioning returns once MakeFileWritable registers it.
        /// It is also the object appends lock on.
        /// </summary>
        protected FileInfo _file;
        /// <summary>
        /// Null before any load, after a failed load and after a compression. AppendToFile takes
        /// null as a sign that it must reload.
        /// </summary>
        protected IList _deserealizedClasses;
        protected Type _itemType;

        protected string _identifier;

        /// <summary>
        /// Byte limit compared with the file's Length. For example, 300000 bytes against 262144
        /// triggers compression and logs 292.97/256.00kb.
        /// </summary>
        protected int _maxFileSize;
        protected bool _loadedWithCriteria = false;


        public IList DeserealizedList {
            get {
                return _deserealizedClasses;
            }
        }

        public FileInfo BackingFile {
            get {
                return _file;
            }
        }

        /// <summary>
        /// A path already in the map reuses its shared FileInfo, refreshed so its cached existence
        /// and length are current. Otherwise a new FileInfo is made, which is not registered until
        /// MakeFileWritable runs. Nothing is loaded here.
        /// </summary>
        protected SerializedCache(string path, Type itemType, string identifier, int maxFileSize) {
            lock (_tempFiles)
            {
                if (_tempFiles.ContainsKey(path))
                {
                    _file = _tempFiles[path];
                    _file.Refresh();
                }
                else
                {
                    _file = new FileInfo(path);
                }
            }
            
            _identifier = identifier;
            _itemType = itemType;
            _maxFileSize = maxFileSize;
        }

        /// <summary>
        /// Archives the current file as Compressed/{identifier}_{timestamp}.gz next to it and
        /// leaves an empty file in its place. It runs inside AppendToFile's lock.
        /// </summary>
        protected void CompressToOldHistory() {
            LOG.InfoFormat("[{0}] Compressing {1} due to size being above the max ({2:F2}/{3:F2}kb)", this._identifier, this._file.Name, _file.Length / 1024f, _maxFileSize / 1024f);

            FileInfo historyFile = new FileInfo(string.Format("{0}/Compressed/{1}_{2}.gz", this._file.Directory.FullName, this._identifier, TimeUtils.UtcNowTimestamp()));

            if (FileVersioning.Instance.IsActive)
            {
                historyFile = FileVersioning.Instance.AddFile(historyFile);
            }

            historyFile.Directory.Create();

            //Perform Compression
            DateTime start = DateTime.Now;
            // The raw bytes, which are already encrypted text, are gzipped as they are, so loading
            // must decompress first and then decrypt.
            using (FileStream reader = this._file.OpenRead()) {
                using (FileStream writer = new FileStream(historyFile.FullName, FileMode.Create, FileAccess.ReadWrite)) {
                    using (GZipStream gzipStream = new GZipStream(writer, CompressionLevel.Optimal)) {
                        reader.CopyTo(gzipStream);
                    }
                }
            }

            // Recreating the file keeps it existing with length 0, so the reload that follows
            // yields an empty list rather than failing.
            this._file.Delete();
            this._file.Create().Close();
            LOG.DebugFormat("[{0}] Compressing took {1}ms", this._identifier, (DateTime.Now - start).TotalMilliseconds);
        }

        private Type GetItemListType() {
            // For an item type Foo this gives List<Foo>, so JSON deserializes into a typed list,
            // not into generic tokens.
            return typeof(List<>).MakeGenericType(this._itemType);
        }

        private IList CreateListInstance() {
            return (IList)Activator.CreateInstance(GetItemListType());
        }

        /// <summary>
        /// Registers the file with FileVersioning only the first time. ContainsValue compares
        /// FileInfo objects by reference, so a cache holding the shared registered object skips
        /// this step.
        /// </summary>
        protected virtual void MakeFileWritable() {
            LOG.DebugFormat("[{0}] Making file {1} writable...", this._identifier, this._file.FullName);
            lock (_tempFiles) {
                if (!_tempFiles.ContainsValue(_file)) {
                    // Later constructors for this full path pick up the returned FileInfo, and
                    // that in turn makes them lock on the same object.
                    this._file = _tempFiles[this._file.FullName] = FileVersioning.Instance.AddFile(this._file);
                    LOG.DebugFormat("[{0}] File is now writable: {1}", this._identifier, this._file.FullName);
                }
                else {
                    LOG.DebugFormat("[{0}] File was already writable", this._identifier);
                }
            }
        }

        /// <summary>
        /// Fills the list with archive records first, then with the current file's records,
        /// applying the filter to each record. Each item is cast to DC before filtering, so a DC
        /// the items are not will throw.
        /// </summary>
        public void LoadFromFile<DC>(bool loadCompressed, Func<DC, bool> listingCriteria) where DC : DataClass {
            try {

                this._deserealizedClasses = this.CreateListInstance();
                // A list filtered or holding the history is not the current file alone, so an
                // append reloads the file before rewriting it.
                this._loadedWithCriteria = listingCriteria != null || loadCompressed;
                IList items;
                //Load data from previous files
                if (loadCompressed) {
                    try {
                        // Archive errors are caught here on their own, so the current file still
                        // loads. Records added before the error stay in the list.
                        DirectoryInfo compressedDir = new DirectoryInfo(string.Format("{0}\\Compressed", this._file.Directory.FullName));
                        if (compressedDir.Exists) {
                            // Archives are matched by the file's name followed by an underscore.
                            foreach(FileInfo historyFile in compressedDir.GetFiles(string.Format("{0}_*", _file.Name))) {
                                using (FileStream reader = historyFile.OpenRead()) {
                                    using (GZipStream decompressionStream = new GZipStream(reader, CompressionMode.Decompress)) {

                                        using (StreamReader decompressionReader = new StreamReader(decompressionStream)) {
                                            //Deserialize items from previous files, if possible
                                            JsonSerializer serializer = new JsonSerializer();
                                            using (StringReader jsonReader = new StringReader(CryptoUtils.DecryptString(decompressionReader.ReadToEnd()))) {
                                                items = (IList)serializer.Deserialize(jsonReader, GetItemListType());
                                            }

                                            //Add to the data structure
                                            foreach (object item in items) {
                                                if (listingCriteria == null || listingCriteria.Invoke((DC)item)) {
                                                    _deserealizedClasses.Add(item);
                                                }
                                            }
                                        }
                                    }
                                }
                                
                            }
                            
                        }
                    } catch (Exception e) {
                        LOG.ErrorFormat("[{0}] Error while loading data from compressed history files for '{1}': {2}", this._identifier, this._file.FullName, e);
                    }
                }

                //Load data from the current file
                this._file.Refresh();
                // A missing or empty file leaves the list empty but not null.
                if (this._file.Exists) {
                    string rawJson = File.ReadAllText(this._file.FullName);

                    if (!string.IsNullOrEmpty(rawJson)) {

                        // Deserializing JSON "null" returns null, which the check below turns into
                        // an empty list.
                        items = (IList)JsonConvert.DeserializeObject(CryptoUtils.DecryptString(rawJson), this.GetItemListType());

                        if (items != null) {
                            //Add to the data structure
                            foreach (object item in items) {
                                if (listingCriteria == null || listingCriteria.Invoke((DC)item)) {
                                    _deserealizedClasses.Add(item);
                                }
                            }
                        }
                    }

                }

                
            }
            catch (Exception e) {
                LOG.ErrorFormat("[{0}] Error while loading data from history file '{1}': {2}", this._identifier, this._file.FullName, e);
                // A list that failed to load is not taken for the file's content.
                this._deserealizedClasses = null;
            }
        }

        /// <summary>
        /// Unfiltered load, so items are never cast and any record type works.
        /// </summary>
        public void LoadFromFile(bool loadCompressed) {
            this.LoadFromFile<DataClass>(loadCompressed, null);
        }

        /// <summary>
        /// Reads, extends and rewrites the whole file under the shared lock. When the file is over
        /// the limit it compresses first, then loads the fresh empty file, so the new data starts
        /// the new file.
        /// </summary>
        public void AppendToFile(IList newData) {
            this.MakeFileWritable();
            // Caches sharing a path share this FileInfo object, so their read-modify-write cycles
            // do not interleave.
            lock (_file) {
                LOG.DebugFormat("[{0}] Appeding {1} new data classes", this._identifier, newData.Count);
                this._file.Refresh();

                if (_file.Exists) {
                    // Integer division, so 1500 bytes logs as 1kb.
                    LOG.DebugFormat("[{0}] Appeding to a {1}kb file", this._identifier, this._file.Length/1024);
                }

                if (_file.Exists && _file.Length > _maxFileSize) {
                    this.CompressToOldHistory();
                    // The records now in the history are not written again into the fresh file.
                    this._deserealizedClasses = null;
                }

                // A load made with a filter holds only part of the file, one with the history
                // more than it; reloading the file alone first keeps the rewrite below from
                // dropping the filtered-out records or copying the history.
                if (this._deserealizedClasses == default(IList) || this._loadedWithCriteria) LoadFromFile(false);
                if (this._deserealizedClasses == default(IList)) {
                    throw new IOException(string.Format("[{0}] '{1}' could not be read, so it is not rewritten", this._identifier, this._file.FullName));
                }

                foreach (object item in newData) {
                    this._deserealizedClasses.Add(item);
                }

                if (!this._file.Directory.Exists)
                {
                    this._file.Directory.Create();
                }
                // Every record written so far is rewritten as indented JSON with null members left
                // out, and is then encrypted. This matches the decryption done in LoadFromFile.
                File.WriteAllText(this._file.FullName, CryptoUtils.EncryptString(JsonConvert.SerializeObject(this._deserealizedClasses, Formatting.Indented,
                    new JsonSerializerSettings() {
                        NullValueHandling = NullValueHandling.Ignore
                    })));
            }
        }

        /// <summary>
        /// Empties the path map, so caches built after this get new FileInfo objects and no longer
        /// lock on the old ones.
        /// </summary>
        internal static void ClearTempFiles()
        {
            _tempFiles.Clear();
        }
    }
}
