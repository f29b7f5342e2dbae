/*
 * Carries request/reply exchanges with a separate GPU information process over the named pipe.
 * SendMessage takes a static lock, drops any stale reply signal, clears the stored reply and
 * writes the request to the pipe peer of the GPU process whose pipe name matches NamePipeId. The
 * receive handler stores each non-ping reply and releases MessageSemaphore. GetPMessage waits up
 * to 45 seconds for that release, frees the lock and returns the reply, clearing it. The lock is a
 * Monitor, freed only there or when sending throws, so each SendMessage is followed by GetPMessage
 * on the same thread.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.InternalAppsCommunication
{
    public abstract class TouchpointGpuCommunicationServer : InternalAppCommunicationServer
    {
        protected abstract Semaphore MessageSemaphore { get; }
        protected abstract Semaphore ClientConnectedSemaphore { get; set; }
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TouchpointGpuCommunicationServer));
        public GPUProcessInfoHandler GPUProcessInfo { get; private set; }
        /// <summary>
        /// Holds the latest reply from the client. It is shared by the receive handler and
        /// GetPMessage, and is reset to empty before each request and after each read.
        /// </summary>
        protected string PMessage = string.Empty;

        public List<GraphicManufacturerInfo> StoredManufacturersInfo { get; private set; }
        /// <summary>
        /// Static, so requests from all instances of every subclass are serialized on this one
        /// lock.
        /// </summary>
        private static readonly object _sendMessageMutex = new object();

        protected TouchpointGpuCommunicationServer(string userGroupName, string clientSemaphoreName, string graphicsCallerName)
            : base(userGroupName, clientSemaphoreName)
        {
            GPUProcessInfo = new GPUProcessInfoHandler();
            // The base constructor has already created the pipe server, so its client-connected
            // semaphore can be taken here.
            ClientConnectedSemaphore = _namedPipeServer.RegisterClientConnectedSemaphore;
        }

        protected void ReleaseMessageSemaphore()
        {
            try
            {
                MessageSemaphore.Release();
            }
            catch (SemaphoreFullException ex)
            {
                // Releasing past the semaphore's maximum count throws. The exception is logged
                // here so that a surplus reply cannot fail the receive handler.
                LOG.Info("Exception in releasing message semaphore: " + ex.Message);
            }
        }

        protected void SetPMessage(string pMessage)
        {
            PMessage = pMessage;
        }

        protected override void OnDisconnectedEvent(AbstractConnectionService pConnectionService)
        {
            try
            {
                base.OnDisconnectedEvent(pConnectionService);
            }
            catch (Exception ex)
            {
                LOG.Error(ex.Message ?? "");
            }
        }

        protected override string OnMessageReceived(AbstractConnectionService pConnectionService, string pMessage)
        {
            bool isPing = pMessage != null && pMessage.Trim().ToLower() == ("Ping".ToLower());
            try
            {
                // Ping messages are keep-alives; they leave the stored reply unchanged and do not
                // wake a waiting GetPMessage.
                if (!string.IsNullOrEmpty(pMessage) && !isPing)
                {
                    SetPMessage(pMessage);
                }
            }
            finally
            {
                // An empty non-ping message still releases the semaphore, so a waiting GetPMessage
                // wakes and returns the stored reply, normally the empty value left by
                // SendMessage.
                if (!isPing)
                {
                    ReleaseMessageSemaphore();
                }
            }

            return pMessage;
        }

        public string GetPMessage()
        {
            LOG.Info("WaitOne Message EventHanle Assigned");
            // On timeout waitResult is false, but the method carries on and returns the stored
            // reply, usually the empty value set by SendMessage.
            var waitResult = MessageSemaphore.WaitOne(TimeSpan.FromSeconds(45));

            // Frees the lock taken in SendMessage. Monitor.Exit only succeeds on the thread that
            // entered, and ReleaseSendMessageMutex swallows the failure, so this must run on the
            // thread that called SendMessage.
            ReleaseSendMessageMutex();

            LOG.Info($"Message WaitOne EventHanle Status : {waitResult}");
            LOG.Info("Message received :: '" + PMessage + "' ");

            var reply = PMessage;
            SetPMessage(string.Empty);
            return reply;
        }

        public void FlushToServer()
        {
            if (_namedPipeServer != null)
            {
                _namedPipeServer.Flush();
                // The server is started again right after flushing.
                _namedPipeServer.Start();
            }
            else
            {
                LOG.Info("Unable to Flush Server, for provider " + GPUProcessInfo?.RequestedProviderName);
            }
        }

        public void SendMessage(string message)
        {
            try
            {
                //Mutual Exclusion for "SendMessage", to avoid parallelism, recieveing old pipe message value
                Monitor.Enter(_sendMessageMutex);
                // A reply that came after an earlier request timed out is dropped, so it cannot
                // answer this request.
                MessageSemaphore.WaitOne(0);
                SetPMessage(string.Empty);

                // Each failed check below is only logged and no request is sent, but the lock
                // stays held. The following GetPMessage then normally waits the full 45 seconds
                // and returns an empty reply.
                if (GPUProcessInfo.GpuExeProcess != null)
                {
                    // Refresh discards cached process data, so HasExited and Id reflect the
                    // current state of the process.
                    GPUProcessInfo.GpuExeProcess.Refresh();
                    if (!GPUProcessInfo.GpuExeProcess.HasExited)
                    {
                        var processId = GPUProcessInfo.GpuExeProcess.Id;
                        // Connected peers are kept in a static map keyed by client process id. A
                        // process can hold several pipes; the one whose name equals NamePipeId,
                        // ignoring case, gets the request.
                        if (NamedPipeServer._connectedClientsInfo.TryGetValue(processId, out List<NamedPipeServerPeer> namedPipeServerList))
                        {
                            if (namedPipeServerList != null && namedPipeServerList.Count > 0)
                            {
                                var namedPipe =
                                      namedPipeServerList
                                      .Where(item => item.PipeName.ToLower() == NamePipeId.ToLower())
                                      ?.FirstOrDefault();

                                if (namedPipe != null)
                                {
                                    _namedPipeServer.SendMessage(namedPipe, message);
                                }
                                else
                                {
                                    LOG.Info($"No name-pipe '{NamePipeId}' is connected.");
                                }
                            }
                        }
                        else
                        {
                            LOG.Info($"No named pipe connection found for {GPUProcessInfo.GpuInfoProcessName}");
                        }
                    }
                    else
                    {
                        LOG.Info($"{GPUProcessInfo.GpuInfoProcessName} has exited, not sending any message");
                    }
                }
                else
                {
                    LOG.Info("No process found to communicate");
                }

            }
            catch (Exception e)
            {
                // Frees the lock before the exception leaves, so a failed send does not keep it
                // held.
                ReleaseSendMessageMutex();
                throw e;
            }
        }

        public override bool Stop()
        {
            try
            {
                // Failures are logged and reported as false instead of being thrown.
                return base.Stop();
            }
            catch (Exception e)
            {
                LOG.Error("Unable to stop GPU AppCommunicationServer.Error : " + e.Message);
            }

            return false;
        }

        public override bool Start()
        {
            try
            {
                // Failures are logged and reported as false instead of being thrown.
                return base.Start();
            }
            catch (Exception e)
            {
                LOG.Info("Unable to start GPU AppCommunicationServer.Error : " + e.Message);
            }

            return false;
        }

        public bool GetNamePipeClientConnected()
        {
            if (ClientConnectedSemaphore != null)
            {
                // The wait result is ignored; after at most 45 seconds the current connection
                // state is returned either way.
                ClientConnectedSemaphore.WaitOne(TimeSpan.FromSeconds(45));
            }

            return _namedPipeServer.IsClientConnected;
        }

        public void UpdateGraphicManufacturerInfo(List<GraphicManufacturerInfo> info)
        {
            StoredManufacturersInfo = info;
        }

        private void ReleaseSendMessageMutex()
        {
            try
            {
                // Throws SynchronizationLockException when this thread does not hold the lock, and
                // the catch discards it.
                Monitor.Exit(_sendMessageMutex);
            }
            catch (Exception)
            {
            }
        }
    }
}
