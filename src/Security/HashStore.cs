/*
 * Keeps an encrypted store of per-file content hashes and lets callers check whether a file still
 * matches its recorded hash; it also provides a reader for text whose last line is an RSA
 * signature over the rest. HashStore is a lazily built singleton: construction checks the signing
 * of the entry assembly and then loads the store, UpdateHash changes entries in memory, Save
 * prunes and writes them back, and Validate compares a file's current hash with the stored one.
 * Loading, saving and validating act only under the SYSTEM account. Validate, UpdateHash and Save
 * each repeat the entry-assembly signature check first. SignatureHelper splits its input into
 * content and signature and hands out the content only while the signature verifies against the
 * key in SignKeys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;

using log4net;
using Newtonsoft.Json;

namespace  IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    public sealed class HashStore
    {
        /// <summary>
        /// Base64 public keys accepted as signers; VerifySelfSignature takes the Base64 text of the
        /// signing certificate's public key and needs an exact string match with one of these.
        /// </summary>
        private static readonly List<string> INTERNAL_PUBLIC_KEYS = new List<string>
        {
            "MIIBCgKCAQEA7CefGo+OkyMRuMcvdMyWOO3gblB1uchvEsz9RhJemhFkHid+g3CLShuYg6s9Fughm+hEML99hYvH07ALPwXfFwb98zifuzZFbuadOuGNevf24QqjN1pZlsN0yMWwsdFIy/PAzArzccjUZ5rBtElF/i5NyMR7LiU9t7L4ClaV4FkVhe9RRpj8b+OY32+q3AQ8a6DcIYASJa8VOtzI8ccIo0+ZdGGWvjVGx1/pGErehTklRNNLJAUVDdrG9aM5o7todIyD8ys3RilwLrGvQoDQnu6r5psuYKMRsHYsxk5H6vSz0s15VkHune+3rhCWszPHIot3cLVRqbiu4o205VS8jQIDAQAB",
            "MIIBCgKCAQEAxHAm+Ht4IEanhNXBjeNg0CTFJkJRvcafT+vfQjf9XAWlBFLX1xNOxouMJJiNwmpZgd4Z1idHGm4CKqpdtvnijeIKXU0OYXo0Y3hrLhrmKA67l2NNLVwD32GZt1R9tt2FSFqVEFWVdt+DmcSW6CuDHfnARHuk4ehRLFiNxhFWUq5hYiFV1NZT3pfuUFnpBVHMyiq0akAzwG60URp0LJHiNF+i1X1yintt/Aa/4yvn667/vdYl9VNVkJ6xLNHyBgnrt6/ojtj/88WrqVH568lKYgt6+Pkk/oYn1GuHZaK7eFIzkPVNwL7zZ3CI8+12yB8JOFgdVaL2jduRdbjFeJvT7QIDAQAB"
        };
        /// <summary>
        /// Store text is key;value records joined by '|'; for example, entries a.dll→H1 and
        /// b.dll→H2 are written as "a.dll;H1|b.dll;H2".
        /// </summary>
        private const char LINE_SPLITTER = '|';
        /// <summary>
        /// On load, a record that splits on ';' into anything other than two items is skipped, so a
        /// path or hash containing ';' or '|' does not survive a save and reload.
        /// </summary>
        private const char ITEM_SPLITTER = ';';
        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(HashStore));
        private static readonly ILog LOG = LogManager.GetLogger(typeof(HashStore));
        /// <summary>
        /// Maps file path to stored hash string with the default case-sensitive comparer, so the
        /// same file under a different spelling or casing is a separate entry; each load replaces
        /// the whole dictionary.
        /// </summary>
        private Dictionary<string, string> _fileHashes = new Dictionary<string, string>();
        /// <summary>
        /// With isThreadSafe set to true, the constructor runs at most once even when Instance is
        /// first read from several threads at once.
        /// </summary>
        private static readonly Lazy<HashStore> _lazy = new Lazy<HashStore>(() => new HashStore(), true);
        /// <summary>
        /// Encrypted store file under the common data folder; this string instance is also the lock
        /// object for Instance, the constructor and LoadHashesFromFile.
        /// </summary>
        private static readonly string _hashFilePath = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "ssfh.bin");

        public static HashStore Instance
        {
            get
            {
                lock (_hashFilePath)
                {
                    return _lazy.Value;
                }
            }
        }

        /// <summary>
        /// Set when the store file exists but cannot be read, decrypted or split. Once set, nothing
        /// in this class clears it, and Validate then returns DOESNT_MATCH for every file.
        /// </summary>
        internal bool EvilAfoot { get; private set; }

        private HashStore()
        {
            lock (_hashFilePath)
            {
                // If the entry assembly fails the signature check, the instance keeps an empty
                // store and nothing is loaded; later calls repeat the check and return early.
                if (!ValidateCallingAssembly())
                    return;

                LOG.DebugFormat("Creating single instance of HashStore...");
                LoadHashesFromFile();
                LOG.DebugFormat("Single instance created successfully of HashStore...");
            }
        }

        public void LoadHashesFromFile()
        {
            lock (_hashFilePath)
            {
                LOG.DebugFormat("Loading hashes...");

                // If console provider is running as user, then don't load hashes into _fileHashes
                if (!WindowsIdentity.GetCurrent().IsSystem)
                {
                    LOG.Info("Won't load hashes from file for non-system user");
                    return;
                }

                try
                {
                    // A missing file is not an error: the store starts empty and EvilAfoot stays
                    // false.
                    if (File.Exists(_hashFilePath))
                    {
                        var contentBytes = File.ReadAllBytes(_hashFilePath);
                        // An empty file is only logged and decryption is still attempted; a null
                        // result throws below, and the catch then sets EvilAfoot.
                        if (Convert.ToInt32(contentBytes?.Length).Equals(0))
                            LOG.Debug($"Unable to read bytes from file '{_hashFilePath}'");

                        var decryptedBytes = CryptoUtils.DecryptBytes(contentBytes);
                        if (decryptedBytes == null)
                            throw new Exception("Unable to decrypt bytes");

                        LOG.Debug($"successfully decrypted '{_hashFilePath}'");

                        // Read as UTF-16 text to match the Encoding.Unicode bytes that Save
                        // encrypts.
                        var result = Encoding.Unicode.GetString(decryptedBytes);
                        // A fresh dictionary is built so that entries from an earlier load that
                        // are no longer in the file do not remain.
                        _fileHashes = new Dictionary<string, string>();

                        if (result != null)
                        {
                            var splits = result.Split(LINE_SPLITTER);
                            foreach (var split in splits)
                            {
                                var keys = split.Split(ITEM_SPLITTER);
                                // A later record for the same path overwrites an earlier one.
                                if (keys.Length == 2)
                                    _fileHashes[keys[0]] = keys[1];
                            }
                        }
                        LOG.DebugFormat("Hashes loaded successfully");
                    }
                    else
                    {
                        LOG.Debug($"No file found at path : '{_hashFilePath}'");

                        LOG.DebugFormat("No super secret file hashes to load");
                        _fileHashes = new Dictionary<string, string>();
                    }

                    _fileHashes = _fileHashes ?? new Dictionary<string, string>();

                    // Logs the full path-to-hash map at debug level.
                    LOG.Debug($"Hash file data : {JsonConvert.SerializeObject(_fileHashes, Formatting.None)}");

                }
                catch (Exception e)
                {
                    // Any failure while reading, decrypting or splitting lands here. The store is
                    // emptied and the failure is also written to the Windows event log.
                    EvilAfoot = true;
                    var msg =
                        $"-- SECURITY WARNING -- Unable to deserialize hashes. Will assume evil is afoot - all Validate() calls will return DOESNT_MATCH. Error : {e}";

                    LOG.Error(msg);
                    _logManager.LogWindowsEventError(msg, WindowsEventCodes.HashStoreDeserialization);
                    _fileHashes = new Dictionary<string, string>();
                }
            }
        }

        private bool ValidateCallingAssembly()
        {
            // The entry assembly is the process's startup executable, not the direct caller. It is
            // null when the process is started from unmanaged code, which leaves callingFile null.
            var callingAssembly = Assembly.GetEntryAssembly();
            FileInfo callingFile = null;

            if (callingAssembly != null)
                callingFile = new FileInfo(callingAssembly.Location);

            // VerifySelfSignature returns false for a null file, so a missing entry assembly
            // counts as unsigned.
            var res = VerifySelfSignature(callingFile);

            if (!res)
            {
                var assName = "[ASSEMBLY NOT FOUND]";

                if (callingFile != null)
                    assName = callingFile.FullName;

                LOG.WarnFormat("Calling process {0} isn't signed by IXVEVO, skipping", assName);
            }

            return res;
        }

        /// <summary>
        /// Drops entries whose files no longer exist, serializes the rest, encrypts the text and
        /// overwrites the store file. Errors are logged and written to the Windows event log, not
        /// rethrown.
        /// </summary>
        internal void Save()
        {
            try
            {
                lock (_fileHashes)
                {
                    if (!ValidateCallingAssembly())
                        return;

                    // If console provider is running as user, then don't save hashes to file
                    if (!WindowsIdentity.GetCurrent().IsSystem)
                    {
                        LOG.Info("Won't save hashes for non-system user");
                        return;
                    }

                    LOG.DebugFormat("Saving hashes...");

                    // Paths to delete are collected first, because removing keys while enumerating
                    // the dictionary throws InvalidOperationException.
                    var filesToRemove = new List<string>();
                    foreach (var file in _fileHashes.Keys)
                    {
                        if (!File.Exists(file))
                            filesToRemove.Add(file);
                    }

                    filesToRemove.ForEach(file =>
                    {
                        LOG.DebugFormat("Removing file {0} from the Hash Store because it doesn't exist anymore", file);
                        _fileHashes.Remove(file);
                    });

                    // Builds the record text with '|' only between records; for example, a.dll→H1
                    // and b.dll→H2 give "a.dll;H1|b.dll;H2".
                    var result = "";

                    foreach (var entry in _fileHashes)
                        result += (result == "" ? "" : Convert.ToString(LINE_SPLITTER)) + entry.Key + ITEM_SPLITTER + entry.Value;

                    // If every entry was pruned, the text is empty and nothing is written, so the
                    // previous store file stays on disk and its entries come back on the next
                    // load.
                    if (!string.IsNullOrEmpty(result))
                    {
                        // Creates the folder if it doesn't exist
                        var fileInfo = new FileInfo(_hashFilePath);
                        var directoryInfo = fileInfo.Directory;
                        if (!directoryInfo.Exists)
                        {
                            directoryInfo.Create();
                        }

                        // Encrypt the bytes and write it to the file
                        var encryptedBytes = CryptoUtils.EncryptBytes(Encoding.Unicode.GetBytes(result));

                        // WriteAllBytes replaces the whole file in one call.
                        File.WriteAllBytes(_hashFilePath, encryptedBytes);
                    }

                    LOG.DebugFormat("Saved successfully");
                }
            }
            catch (Exception e)
            {
                var msg = "-- SECURITY WARNING -- Unable to serialize hashes" + e.Message;

                LOG.Error(msg);
                _logManager.LogWindowsEventError(msg, WindowsEventCodes.HashStoreSerialization);
            }
        }

        /// <summary>
        /// A missing file reads as zero bytes, so its hash is the hash of empty input rather than
        /// an error.
        /// </summary>
        private byte[] GetBytesForFile(string filePath)
        {
            if (!File.Exists(filePath))
                return new byte[0];

            return File.ReadAllBytes(filePath);
        }

        /// <summary>
        /// Checks run in this order: a failed entry-assembly check gives MISSING, EvilAfoot gives
        /// DOESNT_MATCH, a non-SYSTEM account gives DOESNT_MATCH, and a path not in the store gives
        /// MISSING. Otherwise the current and stored hashes are compared as exact strings, and any
        /// exception gives MISSING.
        /// </summary>
        public HashMatchingResult Validate(string filePath)
        {
            try
            {
                lock (_fileHashes)
                {
                    if (!ValidateCallingAssembly())
                        return HashMatchingResult.MISSING;

                    if (EvilAfoot)
                    {
                        LOG.Debug("Evil is afoot...");
                        return HashMatchingResult.DOESNT_MATCH;
                    }

                    // If console provider is running as user, then return false
                    if (!WindowsIdentity.GetCurrent().IsSystem)
                    {
                        LOG.Info("Won't validate hashes for non-system user");
                        return HashMatchingResult.DOESNT_MATCH;
                    }

                    LOG.DebugFormat("Validating {0}...", filePath);

                    string storedHash;

                    // Lookup uses the exact path string, so callers must pass the same form they
                    // used in UpdateHash.
                    if (_fileHashes.TryGetValue(filePath, out storedHash))
                    {
                        var currentHash = CryptoUtils.HashWithSha512(GetBytesForFile(filePath));

                        LOG.DebugFormat("Updating hash for FilePath : '" + filePath + "' -- CurrentHash : '" + currentHash +
                                    "'  -- StoredHash : '" + storedHash + "'");

                        return currentHash == storedHash ? HashMatchingResult.MATCHES : HashMatchingResult.DOESNT_MATCH;
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Error("Unable to validate hash", e);
            }

            return HashMatchingResult.MISSING;
        }

        /// <summary>
        /// Records the current hash in memory only; nothing reaches disk until Save runs. Unlike
        /// Validate and Save, it does not check the account or EvilAfoot, and for a missing file it
        /// stores the hash of empty input.
        /// </summary>
        public void UpdateHash(string filePath)
        {
            lock (_fileHashes)
            {
                if (!ValidateCallingAssembly())
                    return;

                var newHash = CryptoUtils.HashWithSha512(GetBytesForFile(filePath));
                LOG.DebugFormat("Updating hash for " + filePath + " -- Value : '" + newHash + "'");

                _fileHashes[filePath] = newHash;
            }
        }

        /// <summary>
        /// The signer's public key must be in the internal list, the file must match its
        /// Authenticode signature, and the certificate must then pass
        /// SecurityUtils.VerifyCertificate. Any exception counts as unsigned.
        /// </summary>
        private bool VerifySelfSignature(FileInfo file)
        {
            try
            {
                if (file == null)
                    return false;

                LOG.DebugFormat("Verifying signature for file {0}", file.FullName);

                X509Certificate x509Cert = null;
                try
                {
                    // Reads the certificate from the file's embedded Authenticode signature; an
                    // unsigned file throws, and the inner catch turns that into false.
                    x509Cert = X509Certificate.CreateFromSignedFile(file.FullName);

                    // GetPublicKey returns the raw key bytes, and their Base64 text is what gets
                    // compared with INTERNAL_PUBLIC_KEYS.
                    var certificateKeys = Convert.ToBase64String(new X509Certificate2(x509Cert).GetPublicKey());

                    if (!INTERNAL_PUBLIC_KEYS.Contains(certificateKeys))
                    {
                        LOG.Warn("The file digital " + file.ToString() + " signature is unknown");
                        return false;
                    }
                }
                catch (Exception)
                {
                    LOG.Warn("No digital signature found or it is invalid.");
                    return false;
                }

                // The certificate alone says nothing of the content signed with it.
                if (!TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils.AuthenticodeHelper.WinTrust.VerifyAuthenticodeSignature(file.FullName))
                    return false;

                // Returns whatever SecurityUtils.VerifyCertificate reports; an exception from it
                // is caught below and gives false.
                var certificate = SecurityUtils.VerifyCertificate(x509Cert);
                return certificate;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// MISSING covers both a path that is not in the store and a validation that could not run.
        /// </summary>
        public enum HashMatchingResult
        {
            MATCHES,
            DOESNT_MATCH,
            MISSING
        }
    }

    /// <summary>
    /// Expects text whose last line, after the final CRLF, is a Base64 signature, with everything
    /// before that line as the content.
    /// </summary>
    public class SignatureHelper
    {
        private readonly string _signature = string.Empty;
        private readonly string _content = string.Empty;
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SignatureHelper));

        public SignatureHelper(string signedContent)
        {
            // Null or empty input leaves both fields empty, so ValidSignature is false and
            // GetContent throws.
            if (string.IsNullOrEmpty(signedContent)) return;
            // Example: "a\r\nb\r\nSIG" gives index 4, signature "SIG" starting at index 6, and
            // content "a\r\nb". Text without a newline gives -1, and Remove(-1) then throws
            // ArgumentOutOfRangeException out of the constructor.
            var signatureStartIndex = signedContent.LastIndexOf(Environment.NewLine, StringComparison.Ordinal);
            _signature = signedContent.Substring(signatureStartIndex + 2); //2 = Length of \r\n first index is inclusive
            _content = signedContent.Remove(signatureStartIndex);
        }

        /// <summary>
        /// A file that cannot be read gives null, which the other constructor treats as empty
        /// input.
        /// </summary>
        public SignatureHelper(FileInfo fileToProcess)
            : this(ReadContentFromFile(fileToProcess.FullName))
        {
        }

        /// <summary>
        /// Verifies the signature again on every call; content comes back only when it verifies,
        /// otherwise a SecurityException is thrown.
        /// </summary>
        public string GetContent()
        {
            if (ValidSignature)
            {
                return _content;
            }
            else
            {
                throw new SecurityException("The provided signature is not correct");
            }
        }

        public bool ValidSignature
        {
            get
            {
                if (string.IsNullOrEmpty(_signature))
                {
                    LOG.Warn("Signature was not informed. The config file cannot be trusted.");
                    return false;
                }
                try
                {
                    using (var RSA = new System.Security.Cryptography.RSACryptoServiceProvider())
                    {
                        RSA.FromXmlString(SignKeys.PUBLIC_KEY);
                        RSA.ExportParameters(false);

                        // The UTF-16 bytes of the content are checked with SHA-512 against this
                        // decoded signature. Text that is not valid Base64 throws here, and the
                        // outer catch turns that into false.
                        var rgbSignature = Convert.FromBase64String(_signature);
                        var packagesString = Encoding.Unicode.GetBytes(_content);

                        bool result;

                        try
                        {
                            // A wrong signature makes VerifyData return false; the inner catch
                            // covers errors raised by the verification itself.
                            result = RSA.VerifyData(packagesString, new System.Security.Cryptography.SHA512CryptoServiceProvider(), rgbSignature);
                            LOG.Info("Signature was validated. The content can be trusted? " + result);
                        }
                        catch (Exception e)
                        {
                            result = false;
                            LOG.Warn("The system was not able to check the signature. Reason: " + e.Message);
                            LOG.Warn("The config file cannot be trusted.");
                        }

                        return result;
                    }
                }
                catch (Exception e)
                {
                    LOG.Warn("The signature has issues that didnt allow it to be used. Details: " + e.Message);
                    LOG.Debug("Signature raw content: " + _signature);
                    return false;
                }
            }
        }

        private static string ReadContentFromFile(string fullPath)
        {
            try
            {
                return File.ReadAllText(fullPath);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Holds the RSA public key, in XML key format, that ValidSignature loads.
    /// </summary>
    internal class SignKeys
    {
        public const string PUBLIC_KEY =
            "<RSAKeyValue><Modulus>tYFP0GoAjXvNYK3Cx8HZcxP23FMNkdx6WK5HczXoFq1w25/6GjVeIQW9zshJftyCgA5HFO4j8zPhQX9ufFoE7dtrzA9n01P6oQdEfeyzYiaKGqq1dkNFm8cmb1y2BgG/nQ5NU+XQ/YkGQhbGfF7TvbfptJ6AAAFPrCwC4HZjfPU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
