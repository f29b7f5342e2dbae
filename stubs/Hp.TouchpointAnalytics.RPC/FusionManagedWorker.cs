// A small working stand-in for the vendor assembly Hp.TouchpointAnalytics.RPC, which can't be had
// here. It is written from the library's caller (AnalyticsCommunication/RpcReceiver.cs) and serves
// an RPC endpoint on this machine over a local TCP socket. The Hp.Bridge.Client stand-in (RpcClient)
// talks to it.
//
// Address: an endpoint name is served on 127.0.0.1 at the TCP port held in the environment variable
// RPC_ENDPOINT_<endpoint name>, e.g. RPC_ENDPOINT_HPAnalyticsRpcEndpoint=50100. Start throws when the
// variable is unset or is not a port. The capability is accepted but not checked: a local TCP
// socket has no app-capability access rule to check it against.
//
// Framing: integers are 4 bytes little-endian. A string is its UTF-8 byte count (-1 for null)
// followed by the bytes.
//   on connect  worker -> client: string serverInfo
//   request     client -> worker: string serviceProvider, uint commandId, string payload
//   reply       worker -> client: int result (what onMessage returned), string response
//
// Context slots: for each client the worker allocates an unmanaged slot of IntPtr.Size bytes, set to
// zero. onConnected gets a ref IntPtr holding the slot's address and writes its own block pointer
// into the slot. onMessage gets the block pointer read from the slot. onDisconnected gets a ref
// IntPtr holding the slot's address and frees the block. The worker then frees the slot. There is
// no native binding handle or size here, so pBinding is IntPtr.Zero and pSize is 0. The client id
// is the client's address and port.
// Callbacks run one at a time (under one lock) on the client's thread. After Stop returns, no
// callback runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Hp.TouchpointAnalytics.RPC {

    public delegate void ConnectedCallback(IntPtr pBinding, string pClientId, int pSize, ref string pServerInfo, ref IntPtr pClientContext);

    public delegate int MessageReceivedCallback(IntPtr pClientContext, string pServiceProvider, uint pCommandId, string pMessage, ref IntPtr pRefSize, ref string pResponse);

    public delegate void DisconnectedCallback(ref IntPtr pClientContext);

    public class FusionManagedWorker {

        private static readonly FusionManagedWorker _instance = new FusionManagedWorker();

        private readonly object _callbackLock = new object();
        private readonly Dictionary<TcpClient, Thread> _clients = new Dictionary<TcpClient, Thread>();
        private TcpListener _listener;
        private ConnectedCallback _onConnected;
        private MessageReceivedCallback _onMessage;
        private DisconnectedCallback _onDisconnected;

        private FusionManagedWorker() {
        }

        public static FusionManagedWorker Instance() {
            return _instance;
        }

        /// <summary>
        /// Binds the endpoint's port on 127.0.0.1, so clients can connect as soon as this returns.
        /// Listen then accepts them.
        /// </summary>
        public void Start(string endpoint, string capability, ConnectedCallback onConnected, MessageReceivedCallback onMessage, DisconnectedCallback onDisconnected) {
            string value = Environment.GetEnvironmentVariable("RPC_ENDPOINT_" + endpoint);
            int port;
            if (!int.TryParse(value, out port) || port < 1 || port > 65535) {
                throw new InvalidOperationException(string.Format("RPC endpoint {0}: environment variable RPC_ENDPOINT_{0} holds no TCP port ('{1}')", endpoint, value));
            }
            _onConnected = onConnected;
            _onMessage = onMessage;
            _onDisconnected = onDisconnected;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            lock (_clients) {
                _listener = listener;
            }
        }

        /// <summary>
        /// Accepts clients until Stop, serving each one on its own thread.
        /// </summary>
        public void Listen() {
            TcpListener listener = _listener;
            while (true) {
                TcpClient client;
                try {
                    client = listener.AcceptTcpClient();
                } catch (Exception) {
                    // Stop closed the listener (or Listen ran without Start).
                    return;
                }
                lock (_clients) {
                    if (_listener != listener) {
                        client.Close();
                        return;
                    }
                    Thread thread = new Thread(() => Serve(client));
                    thread.IsBackground = true;
                    _clients.Add(client, thread);
                    thread.Start();
                }
            }
        }

        /// <summary>
        /// Closes the listener and every client, and waits until their disconnect callbacks ran.
        /// </summary>
        public void Stop() {
            List<Thread> threads;
            lock (_clients) {
                if (_listener != null) {
                    _listener.Stop();
                    _listener = null;
                }
                foreach (TcpClient client in _clients.Keys) {
                    client.Close();
                }
                threads = new List<Thread>(_clients.Values);
            }
            foreach (Thread thread in threads) {
                thread.Join();
            }
        }

        private void Serve(TcpClient client) {
            IntPtr slot = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(slot, IntPtr.Zero);
            bool connected = false;
            try {
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                BinaryReader reader = new BinaryReader(stream);
                BinaryWriter writer = new BinaryWriter(stream);
                string serverInfo = string.Empty;
                IntPtr slotAddress = slot;
                lock (_callbackLock) {
                    _onConnected(IntPtr.Zero, client.Client.RemoteEndPoint.ToString(), 0, ref serverInfo, ref slotAddress);
                }
                connected = true;
                WriteString(writer, serverInfo);
                while (true) {
                    string serviceProvider = ReadString(reader);
                    uint commandId = reader.ReadUInt32();
                    string payload = ReadString(reader);
                    IntPtr size = IntPtr.Zero;
                    string response = string.Empty;
                    int result;
                    lock (_callbackLock) {
                        result = _onMessage(Marshal.ReadIntPtr(slot), serviceProvider, commandId, payload, ref size, ref response);
                    }
                    writer.Write(result);
                    WriteString(writer, response);
                }
            } catch (Exception) {
                // The client went, Stop closed it, or a callback threw: the session ends. A failed
                // connect callback gets no disconnect callback.
            } finally {
                client.Close();
                try {
                    if (connected) {
                        IntPtr slotAddress = slot;
                        lock (_callbackLock) {
                            _onDisconnected(ref slotAddress);
                        }
                    }
                } catch (Exception) {
                    // Nothing here can report it; the slot is freed all the same.
                } finally {
                    Marshal.FreeHGlobal(slot);
                    lock (_clients) {
                        _clients.Remove(client);
                    }
                }
            }
        }

        private static void WriteString(BinaryWriter writer, string value) {
            if (value == null) {
                writer.Write(-1);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadString(BinaryReader reader) {
            int length = reader.ReadInt32();
            if (length < 0) {
                return null;
            }
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length) {
                throw new EndOfStreamException();
            }
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
