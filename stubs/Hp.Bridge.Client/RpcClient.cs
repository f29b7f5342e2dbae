// A small working stand-in for the vendor assembly Hp.Bridge.Client, which can't be had here. It is
// written from the library's caller (Objects/ConsentRecord.cs, SendNotificationToNetworkCapService)
// and executes a command at an RPC endpoint on this machine. The endpoint is served by the
// Hp.TouchpointAnalytics.RPC stand-in (FusionManagedWorker).
//
// Address: an endpoint name is reached on 127.0.0.1 at the TCP port held in the environment variable
// RPC_ENDPOINT_<endpoint name>, e.g. RPC_ENDPOINT_HPNetworkRpcEndpoint=50101.
//
// Framing: integers are 4 bytes little-endian. A string is its UTF-8 byte count (-1 for null)
// followed by the bytes.
//   on connect  worker -> client: string serverInfo
//   request     client -> worker: string serviceProvider, uint commandId, string payload
//   reply       worker -> client: int result, string response
//
// Result codes: 0 is success. OpenConnection returns 1722 (RPC_S_SERVER_UNAVAILABLE) when the
// variable holds no port or nothing answers there. ExecuteCommand returns the worker's result, or
// 1722 when no connection is open, or 1726 (RPC_S_CALL_FAILED) when the connection breaks during the
// call. On those two failures the response is the reason. No exception leaves these methods for a
// connection failure.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Hp.Bridge.Client {

    public class RpcClient {

        private const int RPC_S_SERVER_UNAVAILABLE = 1722;
        private const int RPC_S_CALL_FAILED = 1726;

        private readonly string _endpoint;
        private TcpClient _client;
        private BinaryReader _reader;
        private BinaryWriter _writer;

        private RpcClient(string endpoint) {
            _endpoint = endpoint;
        }

        public static RpcClient GetClientForEndpoint(string endpoint) {
            return new RpcClient(endpoint);
        }

        public int OpenConnection() {
            int port;
            if (!int.TryParse(Environment.GetEnvironmentVariable("RPC_ENDPOINT_" + _endpoint), out port) || port < 1 || port > 65535) {
                return RPC_S_SERVER_UNAVAILABLE;
            }
            TcpClient client = new TcpClient();
            try {
                client.NoDelay = true;
                client.Connect(IPAddress.Loopback, port);
                NetworkStream stream = client.GetStream();
                _reader = new BinaryReader(stream);
                _writer = new BinaryWriter(stream);
                // The worker greets each connection with its server info.
                ReadString(_reader);
                _client = client;
                return 0;
            } catch (Exception ex) when (ex is SocketException || ex is IOException) {
                client.Close();
                return RPC_S_SERVER_UNAVAILABLE;
            }
        }

        public int ExecuteCommand(string service, uint command, string payload, out string response) {
            if (_client == null) {
                response = string.Format("No open connection to RPC endpoint {0}", _endpoint);
                return RPC_S_SERVER_UNAVAILABLE;
            }
            try {
                WriteString(_writer, service);
                _writer.Write(command);
                WriteString(_writer, payload);
                int result = _reader.ReadInt32();
                response = ReadString(_reader);
                return result;
            } catch (IOException ex) {
                response = ex.Message;
                CloseConnection();
                return RPC_S_CALL_FAILED;
            }
        }

        public void CloseConnection() {
            if (_client != null) {
                _client.Close();
                _client = null;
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
