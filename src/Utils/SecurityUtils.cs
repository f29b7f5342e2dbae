using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using log4net;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using log4net.Core;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// SecurityUtils contains Security methods to be used within new components.
    /// </summary>
    public class SecurityUtils
    {
        /// <summary>
        /// Shared logger for every method in this class; messages are tagged with the SecurityUtils
        /// type.
        /// </summary>
        private static readonly ILog LOG = LogManager.GetLogger(typeof (SecurityUtils));

        /// <summary>
        /// Hashes from the config file are read once, on first use, and kept for the process
        /// lifetime.
        /// </summary>
        private static readonly Lazy<List<string>> _lazyContentHashes = new Lazy<List<string>>(() => TaConfigurationFile.Instance.ReadList<string>("contentHashes"));

        // The internal content of the server installed
        private const string INTERNAL_CONTENT_HASH = "ltIeoabx6sZpCYtMVqVijvLX1V5z13IUSHfe0f+k9Ugu4Oe831hjLbAgZytxD/QcC6VXJRphRf8TaXgeKUMHKQ==";

        /// <summary>
        /// Subject name constant kept alongside the trusted names; none of the methods here compare
        /// against it.
        /// </summary>
        private const string HP_SUBJECT_NAME = "CN=IXVEVO Inc., O=IXVEVO Inc., L=Sampletown, S=Sample State, C=US, PostalCode=00000, STREET=100 Example Avenue, SERIALNUMBER=0000000, OID.1.3.6.1.4.1.311.60.2.1.2=Delaware, OID.1.3.6.1.4.1.311.60.2.1.3=US, OID.2.5.4.15=Private Organization";

        /// <summary>
        /// The subject's common name must equal one of these names exactly.
        /// </summary>
        private static readonly string[] TRUSTED_CN = { "Velvito-Calmelix Company", "Velvito-Calmelix", "IXVEVO Inc.", "IXVEVO Inc" };



        // The content approved is loaded from the config file 
        private static List<string> _contentHashes => _lazyContentHashes.Value;

        private static string SecurityName { get { return "SecurityUtils"; } }

        /// <summary>
        /// Checks the certificate on the running entry assembly against the built-in content hash.
        /// </summary>
        public static bool ValidateHPAssembly()
        {
            //The client assembly should have a Signature. Verify that the signature matches the one known by the client assembly.

            return VerifyFileSignature(new FileInfo(Assembly.GetEntryAssembly().Location), INTERNAL_CONTENT_HASH);
        }
        /// <summary>
        /// Verifies the signature of <paramref name="file"/> using the provided <paramref name="contentHash"/>
        /// </summary>
        /// <param name="file">Path of the file to check</param>
        /// <param name="contentHash">Base 64 string with the hashed content</param>
        /// <returns>True if the signature is verified. Otherwise, False</returns>
        public static bool VerifyFileSignature(FileInfo file, string contentHash = INTERNAL_CONTENT_HASH)
        {
            try
            {
                // Touching the instance forces the hash store to initialize before any hashing
                // below.
                var hashStore = HashStore.Instance; // ensure store is initialized

                if (file == null)
                {
                    return false;
                }

                X509Certificate x509Certificate = null;

                try
                {
                    //Obtain the Certificate from the signed file.
                    x509Certificate = X509Certificate.CreateFromSignedFile(file.FullName);

                    // The comparison uses the SHA-512 hash of the signer's public key, so a
                    // re-issued certificate with the same key still matches.
                    var certificateHash = CryptoUtils.HashWithSha512(new X509Certificate2(x509Certificate).GetPublicKey());

                    // The built-in hash is tried first; the configured list is only consulted when
                    // it does not match.
                    if (certificateHash != contentHash)
                    {
                        if (_contentHashes == null || (_contentHashes != null && !_contentHashes.Contains(certificateHash)))
                        {
                            LOG.WarnFormat("The file digital {0} signature is unknown", file.ToString());
                            return false;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure to read or hash the signature, including an unsigned file, ends
                    // here with false and an event log entry.
                    var findSignatureFailedMessage = "No digital signature found or it is invalid.";
                    LOG.Warn(findSignatureFailedMessage);
                    EventLogUtils.WriteEntryInEvents(findSignatureFailedMessage, EventLogEntryType.Information, WindowsEventCodes.SecurityUtils_DigitalSignatureFailed, SecurityName, EventLogEntryType.Error);
                    return false;
                }

                // A known public key is not enough: the file must match its Authenticode signature,
                // and the certificate chain must also build, with no revocation check because
                // online is null.
                return TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils.AuthenticodeHelper.WinTrust.VerifyAuthenticodeSignature(file.FullName)
                    && VerifyCertificate(x509Certificate, null);
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Verifies the digital certificate of an external app. First, it checks the CNs, to test the provider. Second, it authenticates the signature to verify the 
        /// integrity of the file
        /// </summary>
        /// <param name="file">The executable file to verify</param>
        /// <returns>true if EXE can be trusted</returns>
        internal static bool VerifyExternalApp(FileInfo file)
        {
            // Any unexpected failure outside the signature read is logged to the event log and
            // treated as untrusted.
            try
            {
                try
                {   // Find CN company from certificate 
                    var certificate = X509Certificate.CreateFromSignedFile(file.FullName);
                    var x509Certificate2 = new X509Certificate2(certificate);
                    var s = x509Certificate2.GetNameInfo(X509NameType.SimpleName, false);
                    if (!TRUSTED_CN.Contains(s))
                    {
                        LOG.Error("Certificate does not include any trusted CN.");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    LOG.Warn("No digital signature found or it is invalid.");
                    return false;
                }

                // The trusted-name check only looks at the subject; this call verifies that the
                // file content matches its Authenticode signature.
                var isVerified = TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils.AuthenticodeHelper.WinTrust.VerifyAuthenticodeSignature(file.FullName);
                LOG.Info(isVerified ? "External app certificate is verified. Connection allowed" : "External app certificate is NOT verified. Connection not allowed.");
                return isVerified;
            }
            catch (Exception e)
            {
                var unspecifiedCertErrorMessage = "Unspecified cert error.";
                LOG.Warn(unspecifiedCertErrorMessage);
                EventLogUtils.WriteEntryInEvents(unspecifiedCertErrorMessage, EventLogEntryType.Information, WindowsEventCodes.SecurityUtils_CertificateValidationFailed, SecurityName, EventLogEntryType.Error);
                return false;
            }
        }

        /// <summary>
        /// The callback is global to the process and removes itself on first use, so only the next
        /// TLS handshake gets the extra check.
        /// </summary>
        public static void AddCheckpointForNextConnection()
        {
            ServicePointManager.ServerCertificateValidationCallback += CheckpointCallback;
        }

        private static bool CheckpointCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Unsubscribing before validating keeps later connections from running this check even
            // if validation throws.
            ServicePointManager.ServerCertificateValidationCallback -= CheckpointCallback;
            return sslPolicyErrors == SslPolicyErrors.None && VerifyCertificate(certificate, true);
        }

        /// <summary>
        /// online true means an online revocation check followed by an offline one; false means
        /// offline only; null means no revocation check.
        /// </summary>
        public static bool VerifyCertificate(X509Certificate certificate, bool? online = null)
        {
            var isValid = true;

            var chain = new X509Chain();

            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;

            var currentOsVersion = Environment.OSVersion.Version;

            // This is a Windows 7 OS: use offline check to avoid overloading caused by UL server spam
            if (currentOsVersion.Major == 6 && currentOsVersion.Minor == 1)
            {
                LOG.Debug($"Windows 7 version detected. OSVersion {currentOsVersion}. Using X509RevocationMode.Offline");
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
            }
            else if (online != null)
            {
                // On Windows 7 the branch above forces offline revocation, so the online value is
                // ignored there.
                chain.ChainPolicy.RevocationMode = online.Value ? X509RevocationMode.Online : X509RevocationMode.Offline;
            }
            else
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            }

            // Online revocation lookups may take up to one minute before the chain build gives up.
            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 1, 0);
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            chain.ChainPolicy.VerificationTime = DateTime.Now;

            try
            {
                var certificate2 = new X509Certificate2(certificate);

                if (!chain.Build(certificate2))
                {
                    var chainErrors = new List<X509ChainStatus>(chain.ChainStatus);

                    var e = chain.ChainElements.GetEnumerator();
                    while (e.MoveNext())
                    {
                        var x509ChainElement = e.Current;
                        chainErrors.AddRange(x509ChainElement.ChainElementStatus);
                    }

                    // Status is an enum, so comparing it with a string is always unequal and the
                    // filter keeps every entry.
                    chainErrors = chainErrors
                        .Where(error => !error.Status.Equals("") && !error.Status.Equals("NotTimeValid"))
                        .ToList();

                    // The chain is marked invalid when any error remains after filtering.
                    if (chainErrors.Count > 0)
                    {
                        if (online != null)
                        {
                            LOG.ErrorFormat("The chain of trust for the certificate is invalid. Revocation check was done {0}", online.Value ? "online" : "offline");
                        }
                        else
                        {
                            LOG.ErrorFormat("The chain of trust for the certificate is invalid. No revocation check was done");
                        }
                        chainErrors.ForEach(status => LOG.ErrorFormat("Certificate element status: [{0}]; Error message: [{1}]", status.Status, status.StatusInformation));
                        isValid = false;
                    }
                }
            }
            catch (Exception e)
            {
                LOG.ErrorFormat("Failed to build chain of trust for certificate", e);
                isValid = false;
            }

            // After an online pass, the result is replaced by an offline pass, so the online
            // outcome is discarded.
            if (online != null && online == true)
            {
                isValid = VerifyCertificate(certificate, false);
            }

            return isValid;
        }
    }
}
