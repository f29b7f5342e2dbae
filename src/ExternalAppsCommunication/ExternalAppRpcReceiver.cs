/*
 * Hosts the external-app protocol over the RPC mechanism. The constructor builds an RpcReceiver
 * from a configured channel name and a fixed capability string, and wires its events to the shared
 * handlers of AbstractExternalAppReceiver. OnMessageReceived is not overridden, so the answer
 * string from the base handler reaches RpcReceiver only as the event's return value.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication
{
    /// <summary>
    /// Receiver of the External Communication framework implemented using the Analytics Communication RPC mechanism.
    /// </summary>
    public class ExternalAppRpcReceiver : AbstractExternalAppReceiver
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (ExternalAppRpcReceiver));

        private readonly RpcReceiver _rpcReceiver;
        private const string DEFAULT_RPC_ENDPOINT = "HPAnalyticsRpcEndpoint";
        /// <summary>
        /// Passed to RpcReceiver unchanged through RpcCustomCapabilityName; it is not read from
        /// configuration.
        /// </summary>
        private const string HP_TELEMETRY_CAPABILITY = "IXVEVO.telemetry_v10z8vjag6ke6";

        /// <summary>
        /// A null or empty configured value, or any exception while reading it, falls back to
        /// DEFAULT_RPC_ENDPOINT.
        /// </summary>
        private string RpcChannelName
        {
            get
            {
                try
                {
                    var channelName = TaConfigurationFile.Instance.ReadString("externalApps.rpcChannelName");
                    if (string.IsNullOrEmpty(channelName))
                    {
                        channelName = DEFAULT_RPC_ENDPOINT;
                    }
                    LOG.DebugFormat("External Communication framework RPC channel named as [{0}].", channelName);
                    return channelName;
                }
                catch (Exception ex)
                {
                    LOG.WarnFormat("Unable to retrieve the configured RPC channel name for the External Communication framework. Reason: {0}", ex.Message);
                    LOG.WarnFormat("Default [{0}] RPC channel name will be used.", DEFAULT_RPC_ENDPOINT);
                    return DEFAULT_RPC_ENDPOINT;
                }
            }
        }
        private string RpcCustomCapabilityName
        {
            get
            {
                return HP_TELEMETRY_CAPABILITY;
            }
        }

        public ExternalAppRpcReceiver()
        {
            // The channel name is read once here, and the receiver keeps it for its whole
            // lifetime.
            _rpcReceiver = new RpcReceiver(RpcChannelName, RpcCustomCapabilityName);

            _rpcReceiver.ConnectedEvent += OnConnectedEvent;
            _rpcReceiver.DisconnectedEvent += OnDisconnectedEvent;
            _rpcReceiver.MessageReceived += OnMessageReceived;
        }

        public override bool Start()
        {
            _rpcReceiver.Start();
            return true;
        }

        /// <summary>
        /// Unlike Start, errors while stopping are logged and swallowed, so the result is true in
        /// every case.
        /// </summary>
        public override bool Stop()
        {
            try
            {
                _rpcReceiver.Stop();
            }
            catch (Exception ex)
            {
                LOG.Warn("External App Communication RPC receiver found an error during its stop. " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Detaches the handlers only; stopping the receiver is left to Stop.
        /// </summary>
        public override void Dispose()
        {
            _rpcReceiver.ConnectedEvent -= OnConnectedEvent;
            _rpcReceiver.DisconnectedEvent -= OnDisconnectedEvent;
            _rpcReceiver.MessageReceived -= OnMessageReceived;
        }
    }
}
