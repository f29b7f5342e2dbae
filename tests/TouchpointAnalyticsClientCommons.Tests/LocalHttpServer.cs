using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TouchpointAnalyticsClientCommons.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 for one test: answers every request with the handler's
    /// status and body, and records the URLs it was asked for.
    /// </summary>
    public sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<HttpListenerRequest, KeyValuePair<int, byte[]>> _handler;
        private readonly Thread _thread;

        public List<string> Requests { get; } = new List<string>();
        public int Port { get; }
        public string Url => "http://127.0.0.1:" + Port + "/";

        /// <summary>
        /// Text answers are sent as UTF-8, and a null body becomes an empty one.
        /// </summary>
        public LocalHttpServer(Func<HttpListenerRequest, KeyValuePair<int, string>> handler)
            : this(request =>
            {
                var answer = handler(request);
                return new KeyValuePair<int, byte[]>(answer.Key, Encoding.UTF8.GetBytes(answer.Value ?? string.Empty));
            })
        {
        }

        public LocalHttpServer(Func<HttpListenerRequest, KeyValuePair<int, byte[]>> handler)
        {
            _handler = handler;
            // The port must be known before the prefix is added. HttpListener prefixes must end
            // with "/", as Url does.
            Port = FreePort();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // A background thread does not keep the test process alive if Dispose is skipped.
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free port. It is released at once so the caller
        /// can bind it.
        /// </summary>
        public static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                try
                {
                    var context = _listener.GetContext();
                    // Locked because the test thread reads Requests while this thread adds to it.
                    lock (Requests)
                    {
                        Requests.Add(context.Request.Url.ToString());
                    }
                    var answer = _handler(context.Request);
                    byte[] body = answer.Value;
                    context.Response.StatusCode = answer.Key;
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            }
        }

        public void Dispose()
        {
            // Stopping the listener makes GetContext throw, which ends the loop in Serve.
            _listener.Stop();
            _listener.Close();
        }
    }
}
