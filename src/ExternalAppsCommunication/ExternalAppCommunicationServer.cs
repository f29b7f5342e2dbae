/*
 * Hosts the external-app protocol on a named pipe. The constructor reads the pipe name and the
 * client limit from configuration, creates the pipe server and routes its connect, disconnect and
 * message events to the shared handlers of AbstractExternalAppReceiver. The base class answers
 * each received message, and the answer is written back to the peer that sent it. Start and Stop
 * drive the pipe server, while Dispose only detaches the event handlers.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication
{
    /// <summary>
    /// Server of the External Communication framework implemented using the Analytics Communication Named Pipes mechanism.
    /// </summary>
    public class ExternalAppCommunicationServer : AbstractExternalAppReceiver
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ExternalAppCommunicationServer));

        #region Private fields and constants
        /// <summary>
        /// Created once in the constructor and owned by this instance; Start, Stop and Dispose all
        /// work on it.
        /// </summary>
        private readonly NamedPipeServer _namedPipeServer;

        private const int DEFAULT_NR_PIPE_CLIENTS = 10;
        /// <summary>
        /// Pipe name used when the configured name is null, empty or cannot be read.
        /// </summary>
        private const string DEFAULT_PIPE_NAME = "2C7B51A6-ED37-4DC2-897D-6AF4E525BF94";
        #endregion

        #region Name of the pipe channel and maximum number of connected clients
        /// <summary>
        /// Read from configuration on every get, though the constructor reads it only once. A
        /// missing key (ReadInt yields null) gives DEFAULT_NR_PIPE_CLIENTS, 10, and so does a read
        /// error, which also logs a warning.
        /// </summary>
        private int MaxNumberOfClients
        {
            get
            {
                try
                {
                    int nrClients = TaConfigurationFile.Instance.ReadInt("externalApps.maxNumberOfConnectedClients") ??
                                    DEFAULT_NR_PIPE_CLIENTS;
                    LOG.DebugFormat("External Communication framework will accept a maximum of [{0}] connected clients.", nrClients);
                    return nrClients;
                }
                catch (Exception ex)
                {
                    LOG.WarnFormat("Unable to retrieve the configured number of max clients for the External Communication framework. Reason: {0}", ex.Message);
                    LOG.WarnFormat("Max of [{0}] connections will be accepted.", DEFAULT_NR_PIPE_CLIENTS);
                    return DEFAULT_NR_PIPE_CLIENTS;
                }
            }
        }
        /// <summary>
        /// Same fallback pattern: a null or empty value, or an exception while reading, gives
        /// DEFAULT_PIPE_NAME.
        /// </summary>
        private string PipeChannelName
        {
            get
            {
                try
                {
                    var channelName = TaConfigurationFile.Instance.ReadString("externalApps.channelName");
                    if (string.IsNullOrEmpty(channelName))
                    {
                        channelName = DEFAULT_PIPE_NAME;
                    }
                    LOG.DebugFormat("External Communication framework channel named as [{0}].", channelName);
                    return channelName;
                }
                catch (Exception ex)
                {
                    LOG.WarnFormat("Unable to retrieve the configured channel name for the External Communication framework. Reason: {0}", ex.Message);
                    LOG.WarnFormat("Default [{0}] channel name will be used.", DEFAULT_PIPE_NAME);
                    return DEFAULT_PIPE_NAME;
                }
            }
        }
        #endregion

        public ExternalAppCommunicationServer()
        {
            // The name and the limit are read only here, so a configuration change takes effect
            // only with a new server instance.
            _namedPipeServer = new NamedPipeServer(PipeChannelName, "InternalUsers", MaxNumberOfClients);

            _namedPipeServer.ConnectedEvent += OnConnectedEvent;
            _namedPipeServer.DisconnectedEvent += OnDisconnectedEvent;
            // Binds the override below, which sends the answer over the pipe as well as returning
            // it.
            _namedPipeServer.MessageReceived += OnMessageReceived;
        }

        /// <summary>
        /// Always reports true; an exception from the pipe server's Start reaches the caller
        /// instead.
        /// </summary>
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

        /// <summary>
        /// The base class builds the answer; this override writes it to the same peer that sent the
        /// message and also returns it. The cast expects the pipe server to pass its handlers
        /// NamedPipeServerPeer instances.
        /// </summary>
        protected override string OnMessageReceived(AbstractConnectionService pConnectionService, string pMessage)
        {
            var pipe = pConnectionService as NamedPipeServerPeer;
            string answerMessage = base.OnMessageReceived(pConnectionService, pMessage);
            pipe.SendMessage(answerMessage);
            return answerMessage;
        }

        /// <summary>
        /// Only unsubscribes the handlers and does not stop the pipe, so Stop has to be called
        /// separately.
        /// </summary>
        public override void Dispose()
        {
            _namedPipeServer.ConnectedEvent -= OnConnectedEvent;
            _namedPipeServer.DisconnectedEvent -= OnDisconnectedEvent;
            _namedPipeServer.MessageReceived -= OnMessageReceived;
        }
    }
}
