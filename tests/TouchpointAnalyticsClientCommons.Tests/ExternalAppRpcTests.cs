using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Hp.Bridge.Client;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Management;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class ExternalAppRpcTests : IDisposable
    {
        private const string App = "ExternalAppRpcTestsApp";
        private const string DataClassId = "com.externalapprpctests.Screen";
        private const string PrivacyUrl = "http://127.0.0.1/ExternalAppRpcTests/privacy";

        /// <summary>
        /// The configs entry is the list of apps allowed to connect; "Stranger" is deliberately
        /// absent.
        /// </summary>
        private readonly ConfigurationOverride[] _config =
        {
            new ConfigurationOverride { Configuration = "providers.HPApps.configs", Value = new JArray(App + "," + DataClassId + ",100") },
            new ConfigurationOverride { Configuration = "privacyDocs.privacy.url", Value = PrivacyUrl }
        };
        private readonly RegistrySeed _registry = new RegistrySeed();
        private readonly ExternalAppRpcReceiver _receiver;
        private readonly RpcClient _client = RpcClient.GetClientForEndpoint("HPAnalyticsRpcEndpoint");

        public ExternalAppRpcTests()
        {
            Library.Start();
            TestingProperties.Instance.ConfigurationOverrides.AddRange(_config);
            _registry.Set(@"SOFTWARE\Policies\IXVEVO\Consent", "Managed", "False")
                     .Set(@"SOFTWARE\Policies\IXVEVO\Consent", "AllowSupport", "Accepted");
            // The port must be set before the receiver is made and the client connects, or they
            // would not meet on the same port.
            Environment.SetEnvironmentVariable("RPC_ENDPOINT_HPAnalyticsRpcEndpoint", LocalHttpServer.FreePort().ToString());
            _receiver = new ExternalAppRpcReceiver();
            _receiver.Start();
            _client.OpenConnection();
        }

        private string Send(string message)
        {
            string reply;
            // Zero means only that the command was delivered; application errors arrive in the
            // reply text.
            Assert.Equal(0, _client.ExecuteCommand("ExternalApps", 0, message, out reply));
            return reply;
        }

        private static JToken Payload(string reply, string app, string type)
        {
            Assert.StartsWith(app + "::" + type + "::", reply);
            // A reply is "app::type::json"; the 4 skips both "::" separators, e.g.
            // "A::SUCCESS::{…}" gives 1 + 7 + 4 = 12.
            return JToken.Parse(reply.Substring(app.Length + type.Length + 4));
        }

        [Fact]
        public void ConnectedAppRegistersCollectsAndReadsConsentAndPrivacyDocuments()
        {
            string metadata = "{\"id\":\"" + DataClassId + "\",\"name\":\"Screen\",\"version\":\"1\",\"fields\":[{\"id\":\"3\",\"name\":\"Width\",\"type\":\"integer\"}]}";
            string events = "{\"events\":[{\"data\":[{\"" + DataClassId + "\":{\"DT\":\"20240131T235959\",\"3\":\"1920\"}}]}]}";

            Assert.Equal(App + "::ACK::", Send(App + "::CONNECT_APP::"));
            Assert.Equal(App + "::SUCCESS::", Send(App + "::REGISTER_DATACLASS::" + metadata));

            JToken results = Payload(Send(App + "::COLLECT_DATACLASS::" + events), App, "SUCCESS")["Results"];
            // Results holds "TransactionId : x" first and the data class count second.
            Assert.Equal("DataclassesFound : 1", (string)results[1]);
            string transaction = ((string)results[0]).Replace("TransactionId : ", string.Empty);
            string stored = Path.Combine(ExternalAppsConstants.DATACLASS_BASE_FOLDER, App, transaction + ".json");
            // Collected events are stored encrypted under the app's folder, named by the
            // transaction id, and decrypt to the exact text sent.
            Assert.Equal(events, CryptoUtils.DecryptString(File.ReadAllText(stored)));

            Assert.Equal("Accepted", (string)Payload(Send(App + "::GET_CONSENT::"), App, "CONSENT_RECORD")["processing_permissions"]["support"]);
            Assert.Equal(PrivacyUrl, (string)Payload(Send(App + "::GET_PRIVACY_DOCUMENTS::"), App, "PRIVACY_DOCUMENTS")["privacyurl"]);
        }

        [Fact]
        public void UnknownAppIsRefusedAndCannotSpeakOnAnotherAppsConnection()
        {
            Assert.Equal("ApplicationIsNotAuthorizedToConnect", ErrorCode(Send("Stranger::CONNECT_APP::")));
            // An app that never connected is refused before its consent is looked up.
            Assert.Equal("ApplicationIsNotConnected", ErrorCode(Send("Stranger::GET_CONSENT::")));

            Send(App + "::CONNECT_APP::");
            // Once App owns this connection, another app name on it is rejected as a pipe mismatch
            // rather than as not connected.
            Assert.Equal("ApplicationPipeNotMatch", ErrorCode(Send("Stranger::GET_CONSENT::")));
        }

        [Fact]
        public void ConnectionDisconnectedFromSeveralThreadsAtOnceIsDisconnectedOnce()
        {
            ExternalAppAuthorizationManager manager = ExternalAppAuthorizationManager.Instance();
            // A single round rarely hits the race; 200 rounds make overlapping disconnects likely.
            for (int round = 0; round < 200; round++)
            {
                var connection = new RPCServicePeer(round, IntPtr.Zero, App, 0);
                Assert.True(manager.ConnectApp(App, connection));
                // The barrier releases both threads together so their disconnects really overlap.
                var start = new Barrier(2);
                Action disconnect = () => { start.SignalAndWait(); manager.DisconnectApp(connection); };
                Task.WaitAll(Task.Run(disconnect), Task.Run(disconnect));
                Assert.False(manager.IsConnected(App));
            }
        }

        private static string ErrorCode(string reply)
        {
            return ((string)Payload(reply, "Stranger", "ERROR")["Results"][0]).Replace("ErrorCode : ", string.Empty);
        }

        public void Dispose()
        {
            // The client closes before the receiver stops, so no call is left pending on a stopped
            // server.
            _client.CloseConnection();
            _receiver.Stop();
            _receiver.Dispose();
            foreach (ConfigurationOverride entry in _config)
            {
                TestingProperties.Instance.ConfigurationOverrides.Remove(entry);
            }
            _registry.Dispose();
            // Registration and collection leave per-app folders behind; only this app's folder is
            // deleted.
            foreach (string folder in new[] { ExternalAppsConstants.METADATA_BASE_FOLDER, ExternalAppsConstants.DATACLASS_BASE_FOLDER })
            {
                if (Directory.Exists(Path.Combine(folder, App)))
                    Directory.Delete(Path.Combine(folder, App), true);
            }
        }
    }
}
