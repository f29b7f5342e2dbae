/*
 * Keeps one process-wide copy of the client configuration JSON, loaded from an encrypted file in
 * the common data folder and refreshed from the cloud by a background loop. The constructor seeds
 * the file from the bundled install copy when it is missing, then starts UpdateConfigTask, which
 * at each interval downloads the gzipped file, checks its signature through SignatureHelper, saves
 * it through EncryptionHelper and reloads _jsonObject. Every read or write of the file goes
 * through MutexHelper and a system-wide named mutex, so processes sharing the file take turns,
 * while jmutex guards swapping the in-memory JObject. The Read* methods resolve a JSON path
 * through FindToken, where test and local overrides take precedence over the file.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.HttpInterface;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration.LocalConfiguration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    /// <summary>
    /// Singleton reached only through Instance; the private constructor creates folders, may copy
    /// files and starts a thread that runs for the life of the process.
    /// </summary>
    public class TaConfigurationFile : IHttpInterface
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TaConfigurationFile));

        /// <summary>
        /// Guards only the lazy creation in Instance.
        /// </summary>
        private static object mutex = new object();
        /// <summary>
        /// Guards reads and replacement of _jsonObject so SelectToken never runs while
        /// LoadJObjectValue swaps in a new object.
        /// </summary>
        private static object jmutex = new object();
        /// <summary>
        /// The Global\ prefix makes this named mutex visible across all sessions on the machine, so
        /// every process opening the same name shares one lock on the config file; passing false
        /// means creating it does not take the lock.
        /// </summary>
        private static Mutex fmutex = new Mutex(false, "Global\\TouchpointAnalytics-ConfigMutex");
        /// <summary>
        /// MutexHelper gives up after this wait and returns default(T): null for reads, false for
        /// saves.
        /// </summary>
        private static readonly TimeSpan MUTEX_TIMEOUT = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Used by UpdateConfigLastWriteTimeUtc when general.daysBeforeConfigurationExpiration is
        /// missing, not an integer or not greater than zero.
        /// </summary>
        private const int DEFAULT_EXPIRATION_DAYS = 1;

        /// <summary>
        /// Fixed path of the encrypted working copy; FileInfo caches its state, so code that needs
        /// a current Exists or LastWriteTimeUtc calls Refresh first.
        /// </summary>
        private readonly FileInfo _configurationFile =
            new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "config.json"));

        private const string TestConfigFlagKey = "istestConfig";
        private static TaConfigurationFile _instance;
        /// <summary>
        /// Null until the first successful parse; a later failed parse leaves the previous object
        /// in place.
        /// </summary>
        private JObject _jsonObject;
        private readonly EncryptionHelper _encryptionHelper;
        /// <summary>
        /// Static and shared by every user of the class; stays default(DateTime) until a load
        /// outside initialization, then holds the file's last write time plus the expiration days.
        /// </summary>
        private static DateTime ConfigLastWriteTimeUtc = default(DateTime);
        /// <summary>
        /// MD5 of the current in-memory JSON text, recomputed on every successful load.
        /// </summary>
        private static string ConfigFileMd5Hash = string.Empty;

        private TaConfigurationFile()
        {
            if (!_configurationFile.Directory.Exists)
            {
                _configurationFile.Directory.Create();
            }

            // EncryptionHelper is bound to this path here, so every later Read and Save acts on
            // the same file.
            _encryptionHelper = new EncryptionHelper(_configurationFile.FullName);

            // A missing file is replaced by the bundled copy; if that fails the constructor
            // throws, Instance leaves _instance null and the next access tries again.
            if (!FileAvailable)
            {
                if (!CopyConfigFromInstallPath())
                {
                    LOG.Error("Unable to use local config file");
                    throw new Exception("Unable to use local config file");
                }
            }
            else
            {
                // Passing true refreshes only the hash, leaving ConfigLastWriteTimeUtc unchanged
                // until a cloud refresh reloads the file.
                UpdateJObjectValue(true);
            }
            // The loop never returns, so this thread-pool task runs for the life of the process;
            // its first pass downloads right away rather than after one interval.
            Task.Run(() => UpdateConfigTask());
        }
        public static TaConfigurationFile Instance
        {
            get
            {
                // Double-checked locking: the outer test avoids taking mutex on every access, and
                // the inner test stops two threads that both saw null from each building an
                // instance.
                if (_instance == null)
                {
                    lock (mutex)
                    {
                        if (_instance == null)
                        {
                            _instance = new TaConfigurationFile();
                        }
                    }
                }
                return _instance;
            }
        }

        public FileInfo BackingFile
        {
            get
            {
                return _configurationFile;
            }
        }

        private bool IsTestConfig
        {
            get
            {
                // Reset on each read; ReadBool returns null for a missing or non-boolean value,
                // which Convert.ToBoolean turns into false, and any exception, such as no JSON
                // being loaded yet, also leaves false.
                isTestConfig = false;
                try
                {
                    isTestConfig = Convert.ToBoolean(ReadBool(TestConfigFlagKey));
                }
                catch(Exception) { }
                return isTestConfig;
            }
        }
        
        private bool isTestConfig;

        /// <summary>
        /// True only when test mode is on and the testing properties say the content is already
        /// decrypted.
        /// </summary>
        private bool IsConfigAlreadyDecrypted => TestingProperties.Instance.TestMode && TestingProperties.Instance.AlreadyDecrypted;

        public bool DownloadConfigFromCloud()
        {
            // MutexHelper returns null both when decryption fails and when the mutex cannot be
            // taken; either way an existing file is deleted so RefreshFile starts from a fresh
            // download.
            if (_configurationFile.Exists && string.IsNullOrEmpty(MutexHelper(_encryptionHelper.Read)))
            {
                LOG.Warn("Unable to decrypt the local configuration file. Trying to download a new one.");
                LOG.Debug("Removing existent file from disk.");
                DeleteFile(_configurationFile);
                LOG.Debug("Starting attempts to download a new file version.");
            }

            try
            {
                // Throws only when the download fails and no cached file exists; that case is
                // reported as false.
                RefreshFile();
            }
            catch (Exception ex)
            {
                LOG.Error("Failed to get a config file");
                LOG.Error(ex.Message);
                return false;
            }
            return true;
        }

        public bool CopyConfigFromInstallPath()
        {
            // The bundled copy sits under the program files folder with the same file name and
            // carries a signature, so it passes the same check as a cloud download.
            FileInfo installFile =
                new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.ProgramFilesFolder, FILE_NAME));

            if (installFile.Exists)
            {
                var jsonWithSignature = FileSystemUtils.ReadLineWithPermission(installFile);
                if (string.IsNullOrEmpty(jsonWithSignature) == false)
                {
                    // Success means the signature was accepted and the encrypted copy written; the
                    // new file is then loaded without setting the expiration time.
                    if (SaveConfigFileWithSignature(jsonWithSignature))
                    {
                        LOG.Warn("Saved local config to: " + _configurationFile.FullName);
                        UpdateJObjectValue(true);
                        return true;
                    }
                    else
                    {
                        // SaveConfigFileWithSignature() could fail due to encryption/signature issues, but
                        // if the file has a valid JSON we should still be able to use it for local testing
                        if (_encryptionHelper.HasVaildJson)
                        {
                            LOG.Info("Unable to save the data in config file: " + _configurationFile.FullName +
                                     ", Load data in object to execute operation.");
                            // Nothing is written to disk on this path; only _jsonObject is
                            // replaced with the JSON the helper could read.
                            LoadJObjectValue(_encryptionHelper.ValidJsonData, true);
                            return true;
                        }

                        LOG.Warn("Unable to save local config to: " + _configurationFile.FullName +
                                 ". The file was likely tampered with.");
                    }
                }
                else
                {
                    LOG.Warn("No content found in bundled config file");
                }
            }
            else
            {
                LOG.Warn("No Config file found at path [" + installFile.FullName + "]");
            }

            // False covers a missing bundled file, empty content, and a rejected or unsaved file
            // with no usable JSON.
            return false;
        }

        public bool FileAvailable
        {
            get
            {
                // Refresh discards the cached FileInfo state so a file deleted or created by
                // another process is seen.
                _configurationFile.Refresh();
                return _configurationFile.Exists;
            }
        }

        /// <summary>
        /// Internal helper method to refresh configuration file from the cloud. Marked 
        /// internal to simplify mocking in tests. Note that this is a blocking call.
        /// </summary>
        internal void RefreshFile()
        {
            // TAConfigurationMRUFile is passed through unchanged as the identity argument of
            // HttpHandler.DownloadData.
            if (!DownloadConfigFile(TouchpointAnalyticsClientConstants.TAConfigurationMRUFile))
            {
                if (!FileAvailable)
                {
                    LOG.Warn("Cached copy for the configuration file was not found at " + _configurationFile.FullName + ".");

                    throw new Exception("Couldn't download configuration file");
                }

                // A failed download with a cached file present is not an error: the current
                // _jsonObject stays in use and the expiration time is not moved.
                LOG.WarnFormat("Using embedded cached configuration file for {0}",
                    TouchpointAnalyticsClientConstants.ApplicationMajorMinorVersion);
                return;
            }

            // Runs only after a new file was saved, so the stored hash and the reloaded JSON come
            // from the same content.
            HashStore.Instance.UpdateHash(_configurationFile.FullName);
            // No callByInit here, so the expiration time is recomputed from the new file's write
            // time.
            UpdateJObjectValue();
        }

        private void UpdateJObjectValue(bool callByInit = false)
        {
            var jsonWithSignature = MutexHelper(_encryptionHelper.Read);
            // Null means the encrypted file could not be read; the file is deleted and reseeded
            // from the bundled copy, and whatever the second read returns is passed on.
            if (jsonWithSignature == null)
            {
                LOG.Error("Error reading config file from disk due to entropy. Wiping config file and recopying...");
                DeleteFile(BackingFile);

                CopyConfigFromInstallPath();
                jsonWithSignature = MutexHelper(_encryptionHelper.Read);
            }

            LoadJObjectValue(jsonWithSignature, callByInit);
        }

        private void LoadJObjectValue(string json, bool callByInit)
        {
            try
            {
                // JObject.Parse throws on null or malformed text; the catch logs it and keeps the
                // old object, hash and expiry.
                JObject tmpJsonObject = JObject.Parse(json);
                lock (jmutex)
                {
                    if (tmpJsonObject != null)
                    {
                        _jsonObject = tmpJsonObject;
                    }
                }

                // Runs after the swap because the hash is computed from _jsonObject.
                UpdateConfigLastWriteTimeUtc(callByInit);
            }
            catch (Exception ex)
            {
                LOG.Error("Error when parsing JSON config. Exception: " + ex.Message);
            }
        }

        internal string ConfigFileUrlAddress
        {
            get
            {
                // {0} receives the environment suffix and {1} the application's major.minor
                // version when the template is formatted below.
                const string CONFIGURATION_FILE_HOME_ADDRESS = "https://downloads.touchpoint.example/ta-client{0}/{1}/config.json.gz";

                // Read at machine scope only, so a user-level TA_ENV has no effect.
                var variation = Environment.GetEnvironmentVariable("TA_ENV", EnvironmentVariableTarget.Machine);

                if (!string.IsNullOrEmpty(variation))
                {
                    LOG.Info("Downloading [" + variation + "] configuration file for version: " +
                             TouchpointAnalyticsClientConstants.ApplicationMajorMinorVersion);
                    // Example: TA_ENV=Staging gives the suffix -staging; when the variable is
                    // unset, {0} formats as empty and the production path is used.
                    variation = "-" + variation.ToLower();
                }
                else
                {
                    LOG.Info("Downloading [PRODUCTION] configuration file for version: " +
                             TouchpointAnalyticsClientConstants.ApplicationMajorMinorVersion);
                }

                var finalConfigUrl = CONFIGURATION_FILE_HOME_ADDRESS;
                // A non-empty string at general.configFileLocation in the loaded config replaces
                // the built-in template and receives the same two arguments; ReadString throws
                // through FindToken if the file exists but no JSON has been loaded yet.
                if (_configurationFile.Exists)
                {
                    var locationUrl = ReadString("general.configFileLocation");
                    if (!string.IsNullOrEmpty(locationUrl))
                    {
                        finalConfigUrl = locationUrl;
                    }
                }

                var url = string.Format(finalConfigUrl, variation,
                    TouchpointAnalyticsClientConstants.ApplicationMajorMinorVersion);

                LOG.DebugFormat("Configuration file will be retrieved from [{0}] endpoint", url);

                return url;
            }
        }

        internal bool DownloadConfigFile(string mruIdentity)
        {
            var fileProcessed = false;

            try
            {
                // The two time values are converted to milliseconds before the call: 10 seconds
                // gives 10000 and 30 seconds gives 30000.
                var content = HttpHandler.DownloadData(ConfigFileUrlAddress, mruIdentity, 2,
                    Convert.ToInt32(TimeSpan.FromSeconds(10).TotalMilliseconds),
                    Convert.ToInt32(TimeSpan.FromSeconds(30).TotalMilliseconds));

                // Null or empty content falls through to return false, leaving the cached file
                // untouched.
                if (content != null && content.Length > 0)
                {
                    using (var contentMemStream = new MemoryStream(content))
                    {
                        var jsonWithSignature = UncompressJsonContent(contentMemStream);
                        // An invalid signature gives a false result, so a rejected file never
                        // replaces the cached one.
                        fileProcessed = SaveConfigFileWithSignature(jsonWithSignature);
                        if (!fileProcessed)
                        {
                            return false;
                        }
                    } //End of using

                    LOG.Warn("New configuration file downloaded, validated and saved with success.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure in download, decompression, signature check or saving is logged and
                // reported as false rather than thrown.
                LOG.Warn("Unable to process the config file. Reason: ", ex);
            }

            return false;
        }

        /// <summary>
        /// Uses <see cref="SignatureHelper"/> to ensure that <paramref name="jsonWithSignature"/> has a 
        /// valid signature, and if it does, also encrypts the content and saves it to the
        /// configuration file (<see cref="_configurationFile"/>). 
        /// </summary>
        /// <param name="jsonWithSignature">JSON string from the configuration file that includes
        /// the signature appended at the bottom.</param>
        /// <returns>true if the signature was valid and the file saved, false if the signature was
        /// refused or the configuration file could not be saved.</returns>
        private bool SaveConfigFileWithSignature(string jsonWithSignature)
        {
            LOG.Debug("Starting signature validation algorithm for the received content");
            
            string validatedJson;
            if (!CheckDownloadedFileSignature(jsonWithSignature, out validatedJson))
            {
                return false;
            }

            // Round-tripping through Json.NET rewrites the content in indented form before saving;
            // invalid JSON throws here, which DownloadConfigFile catches.
            validatedJson = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(validatedJson), Formatting.Indented);
            LOG.Debug("Received content successfully serialized");

            // The folder is recreated in case it was removed after construction.
            if (!_configurationFile.Directory.Exists)
            {
                _configurationFile.Directory.Create();
            }

            LOG.Debug("Content was validated and it is ready to be saved");

            // MutexHelper returns false when the mutex cannot be taken, so a lock failure counts
            // as a failed save.
            var save = MutexHelper(() => _encryptionHelper.Save(validatedJson));
            // Refreshes FileInfo so Exists and LastWriteTimeUtc reflect the write just made;
            // UpdateConfigLastWriteTimeUtc reads the latter.
            _configurationFile.Refresh();
            
            if (!save)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Internal helper method to verify the integrity of the downloaded config file. Be aware that
        /// the returned contentReadyToUse will have an empty string if the signature is invalid.
        /// </summary>
        /// <param name="json">The entire downloaded file includes the json content and the signature at the bottom.</param>
        /// <param name="contentReadyToUse">The JSON content without any modifications and without the signature at the bottom.</param>
        internal bool CheckDownloadedFileSignature(string json, out string contentReadyToUse)
        {
            try
            {
                // SignatureHelper signals a rejected signature with SecurityException; other
                // exception types are not caught here and reach the caller.
                var signatureHelper = new SignatureHelper(json);
                contentReadyToUse = signatureHelper.GetContent();
                LOG.Debug("Signature was successfully removed. File is ready to be used.");
                LOG.Warn("Configuration file signature was accepted and content will be used.");
                return true;
            }
            catch (SecurityException ex)
            {
                LOG.Error("Unable to get the config file content. Reason: " + ex.Message);
                contentReadyToUse = string.Empty;
                return false;
            }
        }

        private JToken FindToken(string jsonPath)
        {
            // Checked before any override, so overrides also fail while no configuration is
            // loaded.
            if (_jsonObject == null)
            {
                throw new ArgumentException("No configuration file found");
            }

            /* 
             * NOTE: Do not log in this method. This method is heavily tied to cloud configuration file retrieval.
             * Adding logging within mutual exclusion blocks will slow down the application's performance and 
             * could starve the resource limits on machine. 
             */
            var configurationOverride = TestingProperties.Instance.ConfigurationOverrides.FirstOrDefault(conf => conf.Configuration == jsonPath);
            // Precedence: testing overrides first, then local overrides only when local
            // configuration is enabled, then the loaded file.
            if (configurationOverride == null && TaLocalConfiguration.Instance().LocalConfigurationEnabled)
            {
                configurationOverride = TaLocalConfiguration.Instance().GetConfiguration(jsonPath);
            }
            if (configurationOverride != null)
            {
                // Log this info because should only be used for dev/diagnostic. Want to know right away if on in production.
                LOG.InfoFormat("Using overridden configuration {0} = {1}", configurationOverride.Configuration, configurationOverride.Value);
                // JToken values are returned as they are; any other value is wrapped in a JValue
                // whose token type drives the Read* checks. Example: a long value 30 gives a
                // JValue of type Integer, which ReadInt returns as 30.
                if (configurationOverride.Value is JToken token)
                {
                    return token;
                }

                return new JValue(configurationOverride.Value);
            }
            /* End of NOTE */
            
            lock (jmutex)
            {
                // SelectToken returns null for a path that is not present, which every Read*
                // method passes on as null.
                return _jsonObject.SelectToken(jsonPath);
            }
        }

        /// <summary>
        /// Each Read* method requires an exact token type, so a string "true" gives null here
        /// rather than true.
        /// </summary>
        public bool? ReadBool(string jsonPath)
        {
            var result = FindToken(jsonPath);
            if (result != null && result.Type == JTokenType.Boolean)
            {
                return (bool?)result;
            }

            return null;
        }

        public int? ReadInt(string jsonPath)
        {
            var result = FindToken(jsonPath);
            if (result != null && result.Type == JTokenType.Integer)
            {
                return (int?)result;
            }

            return null;
        }

        /// <summary>
        /// Integer and Float are separate token types, so ReadFloat returns null for 3 and ReadInt
        /// returns null for 3.0.
        /// </summary>
        public float? ReadFloat(string jsonPath)
        {
            var result = FindToken(jsonPath);
            if (result != null && result.Type == JTokenType.Float)
            {
                return (float?)result;
            }

            return null;
        }

        public string ReadString(string jsonPath)
        {
            var result = FindToken(jsonPath);
            if (result != null && result.Type == JTokenType.String)
            {
                return (string)result;
            }

            return null;
        }
        /// <summary>
        /// Returns the raw JToken, or null when the path is absent.
        /// </summary>
        public object ReadObject(string jsonPath)
        {
            var result = FindToken(jsonPath);
            return result;
        }

        /// <summary>
        /// ToObject throws when an element cannot convert to T; a value that is not an array gives
        /// null.
        /// </summary>
        public List<T> ReadList<T>(string jsonPath)
        {
            var result = FindToken(jsonPath);
            if (result != null && result.Type == JTokenType.Array)
            {
                return result.ToObject<List<T>>();
            }

            return null;
        }
 
        /// <summary>
        /// A response with no stream is disposed and yields an empty string; otherwise the body is
        /// gunzipped, the response disposed and the JSON rewritten indented, which throws on
        /// invalid JSON.
        /// </summary>
        protected string UncompressJsonContentFromResponse(HttpWebResponse response)
        {
            if (response.GetResponseStream() == null)
            {
                response.Dispose();
                return "";
            }
            var gzipDecompresor = new GZipStream(response.GetResponseStream(), CompressionMode.Decompress);
            var responseJson = new StreamReader(gzipDecompresor).ReadToEnd();
            response.Dispose();
            return JsonConvert.SerializeObject(JsonConvert.DeserializeObject(responseJson), Formatting.Indented);
        }

        private HttpWebRequest CreateRequest(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            return request;
        }

        /// <summary>
        /// Returns the response from an HTTP request. Handles errors gracefully.
        /// </summary>
        /// <param name="request">The full HTTP request.</param>
        /// <returns>The HTTP response from the request.</returns>
        private HttpWebResponse GetResponseFromRequest(HttpWebRequest request)
        {
            // A WebException is rethrown as a general Exception that carries the web status and
            // keeps the original as its inner exception.
            try
            {
                LOG.Info(request.RequestUri);
                LOG.Info(request.Timeout);
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                throw new Exception(
                    $"Error while executing a request. Server returned '{ex.Status.ToString()}' with message: {ex.Response}",ex);
            }
        }

        /// <summary>
        /// Uncompresses and formats the specified MemoryStream as a Newtonsoft JSON object.
        /// </summary>
        /// <param name="jsonCompressedStream">The MemoryStream containing the GZip-compressed JSON string.</param>
        /// <returns>An uncompressed and formatted JSON string.</returns>
        protected string UncompressJsonContent(MemoryStream jsonCompressedStream)
        {
            // A null stream gives an empty string rather than an exception.
            if (jsonCompressedStream == null)
            {
                return "";
            }
            
            LOG.Debug("Compressed JSON content received from the cloud");

            // Disposing the reader also disposes the GZipStream and, since it was created without
            // leaveOpen, the MemoryStream passed in.
            using (var streamReader =
                new StreamReader(new GZipStream(jsonCompressedStream, CompressionMode.Decompress)))
            {
                var jsonContent = streamReader.ReadToEnd();

                LOG.Debug("Received content was successfully decompressed");

                return jsonContent;
            }
        }

        private void UpdateConfigLastWriteTimeUtc(bool callByInit)
        {
            // Always update file hash
            ConfigFileMd5Hash = CryptoUtils.HashWithMD5(Convert.ToString(_jsonObject));

            // Loads during initialization update only the hash.
            if (!callByInit)
            {
                var daysToAdd = ReadInt("general.daysBeforeConfigurationExpiration");
                // Example: a setting of 3 puts the expiry three days after the file's last write;
                // 0, a negative value or a missing setting falls back to 1 day.
                int daysConfigurationExpire = ((daysToAdd!=null && daysToAdd > 0)? daysToAdd.Value: DEFAULT_EXPIRATION_DAYS);
                ConfigLastWriteTimeUtc = _configurationFile.LastWriteTimeUtc.AddDays(daysConfigurationExpire);
            }

        }

        /// <summary>
        /// Loops to periodically retrieve configuration file from the cloud. Refreshes the configuration value
        /// every 12 hours by default and can be overridden by the respective configuration setting within the
        /// configuration file itself.
        /// </summary>
        private void UpdateConfigTask()
        {
            while (true)
            {
                // Adding to support one configuration file update mechanism
                const int defaultUpdateIntervalMs = 12 * 60 * 60 * 1000; //12hours
                // With no JSON loaded yet ReadInt would throw and end the loop, so the default is used.
                var updateIntervalMs = _jsonObject != null ? ReadInt("configUpdateIntervalMs") : null;
                // Example: without an integer configUpdateIntervalMs the wait is 12*60*60*1000 =
                // 43,200,000 ms; the value is read before the download, so a change brought by
                // that download applies from the next pass.
                var intervalMs = updateIntervalMs?? defaultUpdateIntervalMs;
                // Failures come back as false and do not end the loop.
                bool result = DownloadConfigFromCloud();

                LOG.Warn($"[ConfigUpdateWoker] Update config file result: {result}, now sleeping for {intervalMs}");
                Thread.Sleep(intervalMs);

            }
        }

        /// <summary>
        /// Executes the given delegate in a mutually-exclusive operation per application.
        /// </summary>
        /// <typeparam name="T">The desired return value of the job.</typeparam>
        /// <param name="job">A delegate job.</param>
        /// <returns>The return of the delegate job.</returns>
        private T MutexHelper<T>(Func<T> job)
        {
            try
            {
                // A timeout throws inside this try and lands in the general catch, so the caller
                // gets default(T) and the job never runs.
                if (!fmutex.WaitOne(MUTEX_TIMEOUT))
                {
                    throw new TimeoutException(string.Format("Took too long to wait for mutex. Waited for {0}", MUTEX_TIMEOUT));
                }
            }
            catch (AbandonedMutexException e)
            {
                // An abandoned mutex is still acquired by this thread, so the job runs and the
                // finally releases it.
                LOG.Warn("Another process terminated abnormally. Continuing normally: " + e.Message);
            }
            catch (Exception e)
            {
                LOG.Error("Synchronization failure in config file: " + e.Message);
                return default(T);
            }

            // The mutex is released even when the job throws; the exception still reaches the caller.
            try
            {
                return job();
            }
            finally
            {
                try
                {
                    // ReleaseMutex must run on the thread that acquired the mutex; a failure here
                    // is only logged.
                    fmutex.ReleaseMutex();
                }
                catch (Exception e)
                {
                    LOG.Warn("Unable to release mutex: " + e.Message);
                }
            }
        }

        private void DeleteFile(FileInfo fileInfo)
        {
            try
            {
                // Refresh avoids acting on a stale Exists value; delete errors are logged and
                // never thrown, so callers carry on either way.
                fileInfo.Refresh();

                if (fileInfo.Exists)
                {
                    fileInfo.Delete();
                }

            }
            catch (IOException ioEx)
            {
                LOG.Error("Unable to delete the file at path '" + fileInfo.FullName + "'.IO-Error : " + ioEx.Message);
            }
            catch (Exception e)
            {
                LOG.Error("Unable to delete the file at path '" + fileInfo.FullName + "'.Error : " + e.Message);
            }
        }

        public void WebWorker()
        {
            try
            {
                // DownloadConfigFromCloud reports a failed refresh as false rather than throwing,
                // so the catch sees only other failures, which are rethrown with the failure text
                // prefixed to their message.
                DownloadConfigFromCloud();
                LOG.Info("config file downloaded successfully");
            }
            catch (Exception e)
            {
                throw new Exception("Failed to download Config file" + e.Message);
            }
        }

        /// <summary>
        /// Name of the bundled copy in the program files folder; the working copy uses the same
        /// literal.
        /// </summary>
        internal static readonly string FILE_NAME = "config.json";
    }
}
