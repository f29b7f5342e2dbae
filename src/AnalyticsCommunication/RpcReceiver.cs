/*
 * Connects a native RPC worker to the channel's connect, message and disconnect events. Start
 * registers three callbacks with the worker singleton and runs its Listen loop on a thread-pool
 * task. Each connection gets an integer context id, which is written into unmanaged memory handed
 * back to the worker and is also the key of the peer dictionary. Later callbacks read the id back
 * to find the peer and raise the event; on disconnect they also free that memory and drop the
 * entry.
 */
using Hp.TouchpointAnalytics.RPC;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication {
    public class RpcReceiver : AbstractCommunicationChannel {

        private Task _listenerTask;
        private Dictionary<int, RPCServicePeer> _connectionsDictionary;
        /// <summary>
        /// Seeded with a random non-negative value and incremented before each use, so if Next
        /// returns 41 the first client gets context 42.
        /// </summary>
        private int _clientContextCounter;
        private string _rpcEndPoint = string.Empty;
        private string _customCapabilityName = string.Empty;

        public event ConnectedEventHandler ConnectedEvent;
        public event DisconnectedEventHandler DisconnectedEvent;
        public event MessageReceivedEventHandler MessageReceived;

        public RpcReceiver(string pRPCEndPoint, string pCustomCapabilityName) {
            FusionManagedWorker worker = FusionManagedWorker.Instance();
            _rpcEndPoint = pRPCEndPoint;
            _customCapabilityName = pCustomCapabilityName;
            _connectionsDictionary = new Dictionary<int, RPCServicePeer>();
            _clientContextCounter = new Random().Next();
        }

        public override bool Start() {
            FusionManagedWorker worker = FusionManagedWorker.Instance();
            // The callbacks are registered before Listen runs, and Listen runs on a task so that
            // Start returns at once.
            worker.Start(_rpcEndPoint, _customCapabilityName, OnConnectedCallback, OnMessageReceivedCallback, OnDisconnectedCallback);
            _listenerTask = Task.Run(() => worker.Listen());
            return true;
        }

        public override bool Stop() {
            FusionManagedWorker worker = FusionManagedWorker.Instance();
            worker.Stop();
            // The worker is stopped first; then every tracked peer is disposed and the map is
            // cleared.
            foreach(RPCServicePeer conn in _connectionsDictionary.Values) {
                conn.Dispose();
            }
            _connectionsDictionary.Clear();
            return false;
        }


        /// <summary>
        /// pClientContext is used as the address of a pointer slot: a block of IntPtr.Size bytes is
        /// allocated, its address is stored in the slot, and the new context id is written into the
        /// block's first four bytes.
        /// </summary>
        private void OnConnectedCallback(IntPtr pBinding, string pClientId, int pSize, ref string pServerInfo, ref IntPtr pClientContext) {
            _clientContextCounter++;
            Marshal.WriteIntPtr(pClientContext, Marshal.AllocHGlobal(IntPtr.Size));
            Marshal.WriteInt32((IntPtr)Marshal.PtrToStructure(pClientContext, typeof(IntPtr)), _clientContextCounter);

            RPCServicePeer peer = new RPCServicePeer(_clientContextCounter, pBinding, pClientId, pSize);
            pServerInfo = peer.ServerInfo;
            // Dictionary.Add throws if the id is already a key.
            _connectionsDictionary.Add(peer.ClientContext, peer);

            if (ConnectedEvent != null) {
                ConnectedEvent(peer);
            }
        }



        /// <summary>
        /// Here pClientContext is again the slot address, so it is read twice: once to get the
        /// block and once to get the id from it. Unknown ids are ignored, and their block is not
        /// freed.
        /// </summary>
        private void OnDisconnectedCallback(ref IntPtr pClientContext) {
            IntPtr contextPointer = ((IntPtr)Marshal.PtrToStructure(pClientContext, typeof(IntPtr)));
            int context = Marshal.ReadInt32(contextPointer);
            if (_connectionsDictionary.ContainsKey(context)) {
                RPCServicePeer rpcPeer = _connectionsDictionary[context];
                if (DisconnectedEvent != null) {
                    DisconnectedEvent(rpcPeer);
                }
                rpcPeer.Dispose();
                rpcPeer = null;

                if (contextPointer != IntPtr.Zero) {
                    Marshal.WriteIntPtr(contextPointer, IntPtr.Zero);
                    Marshal.FreeHGlobal(contextPointer);
                }
                _connectionsDictionary.Remove(context);
            }
        }

        /// <summary>
        /// Unlike the other two callbacks, here pClientContext points at the block itself, so a
        /// single read yields the id. pResponse is left unchanged when the peer is unknown or no
        /// handler is attached, and the result is always 0.
        /// </summary>
        private int OnMessageReceivedCallback(IntPtr pClientContext, string pServiceProvider, uint pCommandId, string pMessage, ref IntPtr pRefSize, ref string pResponse) {
            int context = Marshal.ReadInt32(pClientContext);
            if (_connectionsDictionary.ContainsKey(context)) {
                RPCServicePeer rpcPeer = _connectionsDictionary[context];
                if (MessageReceived != null) {
                    pResponse = MessageReceived(rpcPeer, pMessage);
                }
            }
            return 0;
        }
    }

    public class RPCServicePeer : AbstractConnectionService {

        private int _clientContext;
        private IntPtr _bindingId;
        private int _size;
        private string _clientId = string.Empty;

        public RPCServicePeer(int pClientContext, IntPtr pBindingId, string pClientId, int pSize) {
            _clientContext = pClientContext;
            _bindingId = pBindingId;
            _clientId = pClientId;
            _size = pSize;
        }

        public int ClientContext {
            get {
                return _clientContext;
            }
        }

        public string ServerInfo {
            get {
                // Builds JSON with a single TouchpointAnalyticsClientRPCServerVersion property
                // holding the application version constant; this is returned to the client on
                // connect.
                return JsonConvert.SerializeObject(new { TouchpointAnalyticsClientRPCServerVersion = TouchpointAnalyticsClientConstants.ApplicationVersion });
            }
        }

        public override void Dispose() {

        }

        public override string ToString() {
            return string.Format("ContextId {0} - BindingId {1} - ClientId {2}", _clientContext, _bindingId, _clientId);
        }
    }

}
