using System;
using System.IO;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class SignatureTests : IDisposable
    {
        private const string SelfSignedCertificate = "MIICEDCCAXmgAwIBAgIUZardkCNILKvkdJn67XfxOs1taXUwDQYJKoZIhvcNAQELBQAwGTEXMBUGA1UEAwwOU2lnbmF0dXJlVGVzdHMwIBcNMjYxMjEzMTIyMzE5WhgPMjEyNjExMTkxMjIzMTlaMBkxFzAVBgNVBAMMDlNpZ25hdHVyZVRlc3RzMIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQC8LKXFSMk8uN/ldImxv7b5u3YBH1HhbgJTAtdSExLC+bxkEkirzB2p1GuTPQV62/aDeIY76LtI6w2pQLWiAQlD1FlxFuQALXE31QK5iTzRZ97yQ1WyJa2O3BlZ2XFB93BKMsNbFmsdsyfnwPzBJyV0tDBXpbhVc6zHTm6Pze6VxwIDAQABo1MwUTAdBgNVHQ4EFgQUTaSMWFu+5xG1CMrJsGB1wScFhFMwHwYDVR0jBBgwFoAUTaSMWFu+5xG1CMrJsGB1wScFhFMwDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOBgQA4C+4M9OQQtDY4C49/eIzGZzN/2t1nPcASfnL1VayRRjKWyVYbgyRosF8ldYrMRal6iSGesykbCcRxLwH94bJVKemJbzacktKKIgTFkYnp0HN8H2MZTO96rqPQkTfUCOAxby3e3Q38ixpxdEB/2lPdy4n+tPzxcv/0KpwhavV6pw==";

        /// <summary>
        /// A new path per test instance, so each test has its own copy.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), "SignatureTests" + Guid.NewGuid().ToString("N") + ".dll");

        public SignatureTests()
        {
            Library.Start();
            // A copy of the library's own assembly, which these tests expect to be refused as
            // unsigned; the loaded original is left alone.
            File.Copy(typeof(SecurityUtils).Assembly.Location, _file);
        }

        public void Dispose()
        {
            File.Delete(_file);
        }

        [Fact]
        public void UnsignedFilesAndAssembliesAreRefused()
        {
            Assert.False(SecurityUtils.VerifyFileSignature(new FileInfo(_file)));
            Assert.Null(AssemblyHelper.LoadHPSignedFrom(_file));
        }

        [Fact]
        public void ContentWithABadOrNoSignatureIsRefused()
        {
            // The signature starts two characters after the last newline; base64 ignores the space.
            var badSignature = new SignatureHelper("{\"a\": 1}" + Environment.NewLine + " " + Convert.ToBase64String(new byte[128]));
            // Every line here is JSON, so there is no signature at the end.
            var noSignature = new SignatureHelper("{" + Environment.NewLine + "\"a\": 1" + Environment.NewLine + "}");

            Assert.False(badSignature.ValidSignature);
            // GetContent throws SecurityException instead of returning content when ValidSignature
            // is false.
            Assert.Throws<SecurityException>(() => badSignature.GetContent());
            Assert.False(noSignature.ValidSignature);
            Assert.Throws<SecurityException>(() => noSignature.GetContent());
        }

        [Fact]
        public void HashStoreRefusesAnUnsignedEntryAssembly()
        {
            // Recording the hash of an unsigned file leaves no entry, so Validate reports MISSING
            // rather than a match.
            HashStore.Instance.UpdateHash(_file);

            Assert.Equal(HashStore.HashMatchingResult.MISSING, HashStore.Instance.Validate(_file));
        }

        [Fact]
        public void CertificateWithAnUntrustedChainIsRefused()
        {
            // Null goes as the second argument; the certificate parses, so the refusal comes from
            // the chain.
            Assert.False(SecurityUtils.VerifyCertificate(new X509Certificate(Convert.FromBase64String(SelfSignedCertificate)), null));
        }
    }
}
