using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using Hp.TouchpointAnalytics.RPC;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class ConsentNotificationTests : IDisposable
    {
        private const string App = "ConsentNotificationTests";
        private const string ConsentKey = @"SOFTWARE\Policies\IXVEVO\Consent";

        private readonly string _consentFile = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "consent.json");
        private readonly byte[] _earlierConsent;
        private readonly RegistrySeed _registry = new RegistrySeed();
        private readonly BlockingCollection<string[]> _received = new BlockingCollection<string[]>();

        public ConsentNotificationTests()
        {
            Library.Start();
            _earlierConsent = File.Exists(_consentFile) ? File.ReadAllBytes(_consentFile) : null;
            // Marketing starts as Rejected, so the first SetConsent below is a marketing change.
            _registry.Set(ConsentKey, "Managed", "False")
                     .Set(ConsentKey, "TenantID", "Individual")
                     .Set(ConsentKey, "AllowMarketing", "Rejected")
                     .Set(ConsentKey, "AllowSupport", "Accepted")
                     .Set(ConsentKey, "AllowProductEnhancement", "Accepted");
            // The network service's endpoint, served on this machine by the RPC worker.
            Environment.SetEnvironmentVariable("RPC_ENDPOINT_HPNetworkRpcEndpoint", LocalHttpServer.FreePort().ToString());
            // Start binds the port before it returns, so SetConsent can connect at once. Listen
            // blocks until Stop, so it runs on a task.
            FusionManagedWorker.Instance().Start("HPNetworkRpcEndpoint", App,
                (IntPtr binding, string client, int size, ref string info, ref IntPtr context) => { },
                (IntPtr context, string service, uint command, string message, ref IntPtr size, ref string response) =>
                {
                    // The callback runs on the worker's client thread, and the blocking collection
                    // hands the note to the test thread.
                    _received.Add(new[] { service, command.ToString(), message });
                    return 0;
                },
                (ref IntPtr context) => { });
            Task.Run(() => FusionManagedWorker.Instance().Listen());
        }

        [Fact]
        public void MarketingChangeOverSetConsentNotifiesTheNetworkEndpoint()
        {
            string[] note;
            var accepted = new SetConsentMessage(App, "{\"marketing\":\"Accepted\",\"support\":\"Accepted\",\"product_enhancement\":\"Accepted\"}");
            Assert.Equal(App + "::SUCCESS::", accepted.ProcessMessage().ToString());

            Assert.True(_received.TryTake(out note, 10000));
            // The note's parts are the service provider, the command id and the payload.
            Assert.Equal(new[] { "RegistrationService", "2" }, new[] { note[0], note[1] });
            JObject consent = JObject.Parse(note[2]);
            Assert.Equal("Accepted", (string)consent["processing_permissions"]["marketing"]);
            Assert.Equal(App, (string)consent["consent_source"]);

            var supportOnly = new SetConsentMessage(App, "{\"marketing\":\"Accepted\",\"support\":\"Rejected\",\"product_enhancement\":\"Accepted\"}");
            Assert.Equal(App + "::SUCCESS::", supportOnly.ProcessMessage().ToString());
            // A change to support alone sends no note. One second is how long its absence is
            // awaited.
            Assert.False(_received.TryTake(out note, 1000));
        }

        public void Dispose()
        {
            // Stop comes first, so no callback runs while the registry and file are restored.
            FusionManagedWorker.Instance().Stop();
            _registry.Dispose();
            if (_earlierConsent == null)
                File.Delete(_consentFile);
            else
                File.WriteAllBytes(_consentFile, _earlierConsent);
        }
    }
}
