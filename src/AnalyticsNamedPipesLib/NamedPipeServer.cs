using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib
{
    /// <summary>Client-Server interprocess communication - Named pipes </summary>
    public class NamedPipeServer : AbstractCommunicationChannel
    {
        //Logging init
        static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(NamedPipeServer));
        /// <summary>
        /// Writes Windows event log entries alongside the log4net output.
        /// </summary>
        static readonly IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper.IEventLog _logManager = IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper.EventLogManager.GetEventLogWrapper(typeof(NamedPipeServer));
        /// <summary>
        /// One lock object shared by every server instance, because the client collections below
        /// are static.
        /// </summary>
        private static readonly object _mutex = new object();

        public bool IsClientConnected { get; private set; }

        public Semaphore RegisterClientConnectedSemaphore { get; private set; }

        public event ConnectedEventHandler ConnectedEvent;
        public event DisconnectedEventHandler DisconnectedEvent;
        public event MessageReceivedEventHandler MessageReceived;

        private PipeSecurity _pipeSecurity;
        private int _maxNumberOfClients;
        /// <summary>How often creating a listener is retried after an error other than IOException.</summary>
        private const int MAX_LISTENER_RETRIES = 3;
        /// <summary>True while a listener queued by WaitForConnections waits for a client.</summary>
        private bool _isListening;

        /// <summary>
        /// Static and created by the first constructor that needs them, so all servers in the
        /// process share the same lists. Maps a caller process id to its connected peers; it is
        /// created only for the internal communication group and stays null otherwise.
        /// </summary>
        public static Dictionary<int, List<NamedPipeServerPeer>> _connectedClientsInfo = null;
        public static List<NamedPipeServerPeer> _connectedClients = null;

        public string PipeName = string.Empty;

        /// <summary>Created an instance of Named Pipe Server.</summary>
        /// <param name="pGuid">Pipe name.</param>
        /// <param name="pAllowedUserGroupName">User group name</param>
        /// <param name="pMaxNumberOfClients">Number of allowed clients.</param>
        public NamedPipeServer(string pGuid, string pAllowedUserGroupName, int pMaxNumberOfClients)
        {
            PipeName = pGuid;

            // One extra slot is added over the requested limit. For example, a limit of 4 allows
            // new listeners while fewer than 5 clients are connected.
            _maxNumberOfClients = pMaxNumberOfClients + 1;

            _connectedClients = _connectedClients ?? new List<NamedPipeServerPeer>();
            
            // Per-process tracking is enabled only for this exact group name, and the comparison
            // is case-sensitive.
            if ("TouchpointInternalCommunicationGroup".Equals(pAllowedUserGroupName))
            { 
                _connectedClientsInfo = _connectedClientsInfo ?? new Dictionary<int, List<NamedPipeServerPeer>>();
            }

            // If a rule fails with an ArgumentException, the error is logged and the pipe is still
            // created with whatever rules were added before it.
            _pipeSecurity = new PipeSecurity();
            try
            {
                //Create PIPE with containment level - Both internal and lower integrity fully-tamper free clients should be able to communicate
                _pipeSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Name, PipeAccessRights.FullControl, AccessControlType.Allow));

                //Create PIPE with containment level - Allow lower integrity Clients to communicate
                var authenticatedUser = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null);
                // Authenticated users may only read and write; the current identity and
                // LocalSystem get full control.
                _pipeSecurity.AddAccessRule(new PipeAccessRule(authenticatedUser, PipeAccessRights.ReadWrite, AccessControlType.Allow));

                //Create PIPE with containment level - Allow Secured Channel localsystem Client to communicate
                var localUser = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
                _pipeSecurity.AddAccessRule(new PipeAccessRule(localUser, PipeAccessRights.FullControl, AccessControlType.Allow));
            }
            catch (ArgumentException ex)
            {
                LOG.Error(string.Format("Exception creating PipeSecurity {0}", ex));
            }
        }

        public NamedPipeServer(string pGuid, string pAllowedUserGroupName, int pMaxNumberOfClients, string clientConnectedSemaphore) : this(pGuid, pAllowedUserGroupName, pMaxNumberOfClients)
        {
            // Starts with a count of 0 and a maximum of 1, so waiters block until the first
            // connection callback releases it. Releasing it again while it is already at 1 throws
            // SemaphoreFullException, which is handled in ReleaseSemaphore.
            RegisterClientConnectedSemaphore = new Semaphore(0, 1, clientConnectedSemaphore);//First param is Initial value and second param is maximum value
        }

        #region AbstractCommunicationChannel implementation

        /// <summary>Attach a server to expect for all the connections request from all the dessilent clients</summary>
        public override bool Start()
        {
            // Queues one asynchronous listener and returns immediately. Each accepted connection
            // queues the next one.
            LOG.DebugFormat("Pipe [{0}] waiting for connections...",PipeName);
            WaitForConnections();
            return true;
        }


        /// <summary>
        /// Flushes only the peers whose pipe name matches this server's name, ignoring case,
        /// because the client list is shared across servers. A failure on one peer is logged and
        /// does not stop the rest.
        /// </summary>
        internal void Flush()
        {
            LOG.Info(string.Format("Connected '{0}' NamepipeServer found.",_connectedClients?.Count));
            if (_connectedClients != null && _connectedClients.Count>0)
            {
                var connectedClients = _connectedClients.Where(item => item.PipeName?.ToLower() == PipeName?.ToLower())?.ToList();
                foreach (var item in connectedClients ?? Enumerable.Empty<NamedPipeServerPeer>())
                {
                    try
                    {
                        item.Flush();
                        LOG.Info("Flush '" + item?.PipeName + "'");
                    }
                    catch (Exception ex)
                    {
                        LOG.Info(string.Format("Unable to flush namepipe server '{0}'.Error : {1}", item?.PipeName, ex));
                    }
                }
            }
        }

        /// <summary>Stop all comunication with all the connected NamedPipeClients</summary>
        public override bool Stop()
        {
            LOG.Debug(string.Format("There are [{0}] connected clients. Gentle disconnect started...",_connectedClients.Count));

            // Peers are closed while the lock is held, so connection and disconnection callbacks
            // wait until the lists are cleared.
            lock (_mutex)
            {
                foreach (var connectedClient in _connectedClients)
                {
                    connectedClient.Close();
                }
                _connectedClients.Clear();
                _connectedClientsInfo?.Clear();
            }

            return true;
        }

        #endregion

        /// <summary>Wait for connections from NamedPipeClients on named pipe</summary>
        private void WaitForConnections(int pRetries = MAX_LISTENER_RETRIES)
        {
            try
            {
                // No new listener is created once the limit is reached; the next disconnect calls
                // this method again and creates one.
                if (_connectedClients.Count < _maxNumberOfClients)
                {
                    // Message mode keeps each write as one message. The asynchronous option is
                    // required for BeginWaitForConnection, and 1024-byte in and out buffers are
                    // used.
                    NamedPipeServerStream pipeStream = new NamedPipeServerStream(
                        PipeName, 
                        PipeDirection.InOut, 
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Message,
                        PipeOptions.Asynchronous | PipeOptions.WriteThrough,
                        1024, 
                        1024, 
                        _pipeSecurity);
                    NamedPipeServerPeer pipePeer = new NamedPipeServerPeer(pipeStream, PipeName);
                    pipeStream.BeginWaitForConnection(WaitForConnectionCallBack, pipePeer);
                    _isListening = true;
                }
                else
                {
                    LOG.Warn("Max number of connected clients reached");
                }
            }
            catch (System.IO.IOException ex)
            {
                // An IOException is logged without retrying; any other error logs and then retries
                // immediately, at most MAX_LISTENER_RETRIES times.
                LOG.Error("Too many pipe instances: " + ex.Message);
            }
            catch (Exception ex)
            {
                var message = "Error waiting for NamedPipe Connections: " + ex.Message; 
                LOG.Error(message);
                _logManager.LogWindowsEventError(message, Commons.Objects.WindowsEventCodes.NamedPipe_NamedPipeConnectionsError);
                if (pRetries > 0)
                {
                    WaitForConnections(pRetries - 1);
                }
            }
        }

        /// <summary>Callback method called when connection fron NamedPipeClient is received</summary>
        /// <param name="pAsyncResult">Async result.</param>
        private void WaitForConnectionCallBack(IAsyncResult pAsyncResult)
        {
            // The whole callback runs under the shared lock, so connections are handled one at a
            // time. The inner lock on the same object is re-entrant.
            lock (_mutex)
            {
                NamedPipeServerPeer serverPeer = null;
                _isListening = false;
                try
                {
                    serverPeer = (NamedPipeServerPeer)pAsyncResult.AsyncState;
                    serverPeer.Stream.EndWaitForConnection(pAsyncResult);

                    // The next listener is queued before validation, so a slow signature check
                    // does not block later callers.
                    OnConnected(serverPeer);

                    // Peers that fail validation get a message and are closed without being added
                    // to any list.
                    if (NamedPipeSecurityHelper.ValidateEndpointCertificate(serverPeer.Stream))
                    {
                        // Compared with <= here, so one more client than the listener check allows
                        // can still be accepted.
                        if (_connectedClients.Count <= _maxNumberOfClients)
                        {
                            serverPeer.DisconnectedEvent += OnDisconnected;
                            serverPeer.MessageReceived += OnMessageReceived;

                            lock (_mutex)
                            {
                                _connectedClients.Add(serverPeer);
                                if (_connectedClientsInfo != null)
                                {
                                    // The peer is grouped by the client's process id, so one
                                    // process holds at most one peer for each pipe name.
                                    var callerPid = NamedPipeSecurityHelper.GetPipeCallerName(serverPeer.Stream);
                                    List<NamedPipeServerPeer> connectedPeers = null;
                                    if (_connectedClientsInfo.ContainsKey(callerPid))
                                    {
                                        connectedPeers = _connectedClientsInfo[callerPid];
                                        if (connectedPeers != null)
                                        {
                                            if (connectedPeers.Where(item => item.PipeName == serverPeer.PipeName).Count() <= 0)
                                            {
                                                connectedPeers.Add(serverPeer);
                                            }
                                        }
                                        else
                                        {
                                            connectedPeers.Add(serverPeer);
                                        }
                                        _connectedClientsInfo[callerPid] = connectedPeers;
                                    }
                                    else
                                    {
                                        connectedPeers = connectedPeers ?? new List<NamedPipeServerPeer>();
                                        connectedPeers.Add(serverPeer);
                                        _connectedClientsInfo.Add(callerPid, connectedPeers);
                                    }
                                }
                            }
                            // Reading starts only after the peer is registered, so messages are
                            // never handled for a peer that is not in the list.
                            IsClientConnected = serverPeer.Start();

                        }
                        else
                        {
                            var message = "Max number of concurrent connections was reached.";
                            LOG.Warn(string.Format("{0} {1} are allowed at same time", message, _maxNumberOfClients));
                            SendMessageAndDisconnectClient(serverPeer, message);
                        }
                    }
                    else
                    {
                        _logManager.LogWindowsEventInformation("Certification validation failed for this peer", Commons.Objects.WindowsEventCodes.NamedPipe_CertificateValidationFailed);
                        SendMessageAndDisconnectClient(serverPeer, "Certification validation failed for this peer");
                    }
                }
                catch (Exception ex)
                {
                    LOG.Error("Error in WaitForConnectionCallBack: " + ex.Message);
                    if (serverPeer != null)
                    {
                        SendMessageAndDisconnectClient(serverPeer, "Error in WaitForConnectionCallBack");
                    }
                    // When the connection failed before OnConnected, no next listener was queued yet.
                    if (!_isListening)
                    {
                        WaitForConnections();
                    }
                }
                finally
                {
                    // Released on every outcome, including rejections and errors, so waiters
                    // resume after any connection attempt.
                    ReleaseSemaphore();
                }
            }
        }

        private void ReleaseSemaphore()
        {
            try
            {
                if (RegisterClientConnectedSemaphore != null)
                {
                    RegisterClientConnectedSemaphore.Release();
                }
            }
            catch (SemaphoreFullException ex)
            {
                LOG.Info("Exception in releasing message semaphore: " + ex.Message);
            }
        }

        /// <summary>Send a message to a NamedPipeClient informing the error and disconnect it</summary>
        /// <param name="pNamedPipePeer">NamedPipeClient message will be sent.</param>
        /// <param name="pMessage">Message to be sent.</param>
        private void SendMessageAndDisconnectClient(NamedPipeServerPeer pNamedPipePeer, string pMessage)
        {
            // The peer is closed in the send-completion callback, so the message is written before
            // the pipe is torn down.
            pNamedPipePeer.SendMessageAsync(pMessage, () =>
            {
                pNamedPipePeer.Close();
            });
        }

        /// <summary>Handle disconnect in a NamedPipeClient.</summary>
        /// <param name="pPipeStream">Base type for manage the disconnection.</param>
        private void OnDisconnected(AbstractConnectionService pPipeStream)
        {
            // Removes the peer from both collections, unsubscribes, closes it, and queues a
            // replacement listener in case the limit had stopped listening.
            NamedPipeServerPeer namedPipeServerPeer = (NamedPipeServerPeer)pPipeStream;

            lock (_mutex)
            {
                if (_connectedClients.Contains(namedPipeServerPeer))
                {
                    IsClientConnected = false;
                    _connectedClients.Remove(namedPipeServerPeer);
                }
                if (_connectedClientsInfo != null)
                {
                    foreach (var item in _connectedClientsInfo)
                    {
                        try
                        {
                            if (item.Value.Contains(namedPipeServerPeer))
                            {
                                item.Value.Remove(namedPipeServerPeer);
                            }
                            if (item.Value.Count == 0)
                            {
                                _connectedClientsInfo.Remove(item.Key);
                                // The loop stops after removing a key, because changing the
                                // dictionary invalidates the enumerator.
                                break;
                            }
                        }
                        catch
                        {
                            //try and swallow any exception
                        }
                    }
                }

                namedPipeServerPeer.DisconnectedEvent -= OnDisconnected;
                namedPipeServerPeer.MessageReceived -= OnMessageReceived;

                namedPipeServerPeer.Close();
                // A new listener is queued once this peer's slot has been freed, unless one is
                // still waiting, so listeners do not pile up on every disconnect.
                if (!_isListening)
                {
                    WaitForConnections();
                }

                if (DisconnectedEvent != null)
                {
                    DisconnectedEvent(namedPipeServerPeer);
                }

            }
        }

        /// <summary>Handle message received form Named pipe clients.</summary>
        /// <param name="pNamedPipeServerPeer">NamedPipeClient which is sending the message</param>
        /// <param name="pMessage">Message received.</param>
        private string OnMessageReceived(AbstractConnectionService pNamedPipeServerPeer, string pMessage)
        {
            NamedPipeServerPeer namedPipeServerPeer = (NamedPipeServerPeer)pNamedPipeServerPeer;

            if (MessageReceived != null)
            {
                MessageReceived(namedPipeServerPeer, pMessage);
            }
            return pMessage;
        }


        /// <summary>Handle when a connection from a NamedPipe is established.</summary>
        /// <param name="pNamedPipeServerPeer">NamedPipeClient which is the source of connection.</param>
        private void OnConnected(NamedPipeServerPeer pNamedPipeServerPeer)
        {
            //Wait for the next connection
            WaitForConnections();

            if (ConnectedEvent != null)
            {
                ConnectedEvent(pNamedPipeServerPeer);
            }
        }

        /// <summary>
        /// The completion callback does no work. Exceptions thrown while starting the send are
        /// logged and not rethrown.
        /// </summary>
        public void SendMessage(NamedPipeServerPeer namedPipeServerPeer, string sendMessage)
        { 
            try
            {                
                namedPipeServerPeer.SendMessageAsync(sendMessage, () =>
                {
                    var message = namedPipeServerPeer.ToString();
                });
            }
            catch (Exception ex)
            {
                LOG.Info("Unable to send message to '" + namedPipeServerPeer?.ToString() + "'.Error : " + ex.Message);
            }
        }

    }
}
