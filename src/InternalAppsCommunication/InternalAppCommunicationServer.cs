/*
 * Base server for internal app communication over a named pipe, built on the external-app
 * receiver. Its constructors create the pipe server from configuration and subscribe the connect,
 * disconnect and message handlers, which Dispose detaches again. The channel name comes from
 * "internalApps.channelName" and falls back to the subclass's NamePipeId. The client limit comes
 * from "internalApps.maxNumberOfConnectedClients" and falls back to 10. Start and Stop pass
 * straight to the pipe server, and a received message is answered with itself while a client is
 * connected.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication;
using log4net;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.InternalAppsCommunication
{
    public abstract class InternalAppCommunicationServer : AbstractExternalAppReceiver
    {
        // Member variables
        private static readonly ILog LOG = LogManager.GetLogger(typeof(InternalAppCommunicationServer));
        /// <summary>
        /// Used when the client limit is not configured or cannot be read.
        /// </summary>
        private const int DEFAULT_NR_PIPE_CLIENTS = 10;

        // Properties
        public abstract string NamePipeId { get; protected set; }
        protected NamedPipeServer _namedPipeServer { get; private set; }
        private int MaxNumberOfClients
        {
            get
            {
                try
                {
                    // A null from ReadInt falls back to the default, and an exception ends in the
                    // same value through the catch.
                    int numberOfAcceptConnections = TaConfigurationFile.Instance
                        .ReadInt("internalApps.maxNumberOfConnectedClients") ?? DEFAULT_NR_PIPE_CLIENTS;
                    LOG.DebugFormat("Internal Communication framework will accept a maximum of [{0}] connected clients.", numberOfAcceptConnections);

                    return numberOfAcceptConnections;
                }
                catch (Exception ex)
                {
                    LOG.WarnFormat("Unable to retrieve the configured number of max clients for the Internal Communication framework. Reason: {0}", ex.Message);
                    LOG.WarnFormat("Max of [{0}] connections will be accepted.", DEFAULT_NR_PIPE_CLIENTS);
                    return DEFAULT_NR_PIPE_CLIENTS;
                }
            }
        }

        private string PipeChannelName
        {
            get
            {
                try
                {
                    string strConfiguredChannelName = TaConfigurationFile.Instance.ReadString("internalApps.channelName");
                    // A null configured name and an empty one both fall back to NamePipeId.
                    if (string.IsNullOrEmpty(strConfiguredChannelName))
                    {
                        strConfiguredChannelName = NamePipeId;
                    }
                    LOG.DebugFormat("Internal Communication framework channel named as [{0}].", strConfiguredChannelName);

                    return strConfiguredChannelName;
                }
                catch (Exception ex)
                {
                    LOG.WarnFormat("Unable to retrieve the configured channel name for the Internal Communication framework. Reason: {0}", ex.Message);
                    LOG.WarnFormat("Default [{0}] channel name will be used.", NamePipeId);
                    return NamePipeId;
                }
            }
        }

        /// <summary>
        /// Both constructors read PipeChannelName here. That read can call the abstract NamePipeId
        /// before the derived class's constructor body has run, so a subclass must be able to
        /// return its id at that point.
        /// </summary>
        public InternalAppCommunicationServer(string pAllowedUserGroupName)
        {
            _namedPipeServer = new NamedPipeServer(PipeChannelName, pAllowedUserGroupName, MaxNumberOfClients);

            _namedPipeServer.ConnectedEvent += OnConnectedEvent;
            _namedPipeServer.DisconnectedEvent += OnDisconnectedEvent;
            _namedPipeServer.MessageReceived += OnMessageReceived;
        }

        public InternalAppCommunicationServer(string pAllowedUserGroupName, string clientConnectedSemaphoreName)
        {
            // Passes clientConnectedSemaphoreName on to the pipe server as well; otherwise this
            // matches the other constructor.
            _namedPipeServer = new NamedPipeServer(PipeChannelName, pAllowedUserGroupName,MaxNumberOfClients, clientConnectedSemaphoreName);

            _namedPipeServer.ConnectedEvent += OnConnectedEvent;
            _namedPipeServer.DisconnectedEvent += OnDisconnectedEvent;
            _namedPipeServer.MessageReceived += OnMessageReceived;
        }

        private void OnConnectedEvent(AbstractConnectionService pConnectionService)
        {
            base.OnConnectedEvent(pConnectionService);
        }

        public override bool Start()
        {
            LOG.Debug("Starting named pipe server...");
            _namedPipeServer.Start();
            LOG.DebugFormat("Pipe [{0}] started with success", _namedPipeServer.PipeName);

            return true;
        }

        public override bool Stop()
        {
            LOG.Debug("Stopping named pipe server...");
            _namedPipeServer.Stop();
            LOG.DebugFormat("Pipe [{0}] stopped with success", _namedPipeServer.PipeName);

            return true;
        }

        protected override string OnMessageReceived(AbstractConnectionService pConnectionService, string pMessage)
        {
            // While no client is connected, the caller gets an empty string instead of the
            // message.
            if (_namedPipeServer.IsClientConnected)
            {
                return pMessage;
            }
            else
            {
                LOG.Warn($"'{_namedPipeServer}' connection status is '{_namedPipeServer?.IsClientConnected}'. Sending default value to caller.");
                return string.Empty;
            }
        }

        public override void Dispose()
        {
            // Only the three event subscriptions are removed here; stopping the pipe server is the
            // separate Stop call.
            _namedPipeServer.ConnectedEvent -= OnConnectedEvent;
            _namedPipeServer.DisconnectedEvent -= OnDisconnectedEvent;
            _namedPipeServer.MessageReceived -= OnMessageReceived;
        }

        protected override void OnDisconnectedEvent(AbstractConnectionService pConnectionService)
        {
            base.OnDisconnectedEvent(pConnectionService);
        }
    }
}
