/*
 * Encrypts JSON text into a single file, and decrypts it back out, using CryptoUtils in both
 * directions; the file path is fixed at construction. Save records in its properties whether the
 * input was accepted and whether the write succeeded, and Read returns plain text or an empty
 * string.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    public class EncryptionHelper
    {
        #region Class Members

        private static readonly ILog LOG = LogManager.GetLogger(typeof(EncryptionHelper));
        public bool JsonSaved { get; private set; }

        public bool HasVaildJson { get; private set; }

        public string ValidJsonData { get; private set; }
        private readonly string _fileToProcess;
        #endregion

        #region Constructor

        public EncryptionHelper(string fullName)
        {
            _fileToProcess = fullName;
        }

        #endregion

        /// <summary>
        /// Returns false without touching state for null or empty input. HasVaildJson and
        /// ValidJsonData are set before the write, so a failed write leaves them set while
        /// JsonSaved stays false. IO and other errors are logged, not thrown.
        /// </summary>
        internal bool Save(string validatedJson)
        {
            try
            {
                // We bail if there is nothing to override...
                if (string.IsNullOrEmpty(validatedJson))
                {
                    LOG.Debug(@"Nothing to be saved. Save to bail the execution.");
                    return false;
                }
                LOG.Debug(@"Configuration file was successfully encrypted");
                var base64EncryptedData = CryptoUtils.EncryptString(validatedJson);
                HasVaildJson = true;
                ValidJsonData = validatedJson;

                LOG.Debug(@"Configuration file was successfully saved to disk");
                // Replaces the whole file with the encrypted text.
                System.IO.File.WriteAllText(_fileToProcess, base64EncryptedData);

                JsonSaved = true;
                return true;
            }
            catch (System.IO.IOException ioException)
            {
                LOG.Error(@"Unable to save encrypt. Reason: " + ioException.Message);
            }
            catch (Exception exception)
            {
                LOG.Error(@"Unable to encrypt the received json object. Local file won't be saved. Reason: " + exception.Message);
            }
            return false;
        }

        internal string Read()
        {
            try
            {
                var encoded = FileSystemUtils.ReadLineWithPermission(_fileToProcess);
                // In test mode with AlreadyDecrypted, the file text is returned as stored; any
                // read or decryption failure returns an empty string.
                if (TestingProperties.Instance.TestMode && TestingProperties.Instance.AlreadyDecrypted)
                {
                    return encoded;
                }
                return CryptoUtils.DecryptString(encoded);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
