using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums.DevicePolicyEnums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class ProxyDownloadTests : IDisposable
    {
        /// <summary>
        /// Registry keys from which the GPO and agent proxy settings are read. _registry seeds them
        /// per test and is disposed afterwards.
        /// </summary>
        private static readonly string GpoProxyPath = TouchpointAnalyticsClientConstants.MellaDorPolicyRegistryPath + @"\IXVEVO Touchpoint Manager\GPO\ProxyPath";
        private static readonly string AgentProxyPath = TouchpointAnalyticsClientConstants.DAAS_REGISTRY_PATH + @"\IXVEVO Touchpoint Manager\Agent";

        /// <summary>
        /// A unique MRU identity gives each test its own MRU file, which Dispose deletes.
        /// </summary>
        private readonly string _mruIdentity = "ProxyDownloadTests" + Guid.NewGuid().ToString("N");
        private readonly RegistrySeed _registry = new RegistrySeed();
        private readonly LocalHttpServer _origin = new LocalHttpServer(request => new KeyValuePair<int, string>(200, "hello"));

        public ProxyDownloadTests()
        {
            Library.Start();
        }

        // The proxies are on this machine, which a WebProxy never serves for a loopback address, so
        // the origin is named by the machine's host name; the proxy reaches it on 127.0.0.1.
        private string Address => "http://" + Dns.GetHostName() + ":" + _origin.Port + "/file";

        private string MruFile => Path.Combine(TouchpointAnalyticsClientConstants.MRUFolderPath, _mruIdentity);

        [Fact]
        public void DownloadGoesThroughTheGpoProxyAndTheMruFileRecordsIt()
        {
            using (var proxy = new LocalForwardingProxy())
            {
                _registry.Set(GpoProxyPath, "StaticProxy", proxy.Url);

                // Both calls must pass through the GPO proxy: it records one request each, and the
                // origin is reached twice.
                Assert.Equal("hello", HttpHandler.DownloadString(Address, _mruIdentity, 1, 1000, 1000));
                Assert.Equal(Encoding.UTF8.GetBytes("hello"), HttpHandler.DownloadData(Address, _mruIdentity, 1, 1000, 1000));

                Assert.Equal(new[] { Address, Address }, proxy.Requests);
                Assert.Equal(2, _origin.Requests.Count);
                // The most recent MRU entry names the GPO method and the single proxy that worked.
                ProxyList first = new MRUXmlFileStore<ProxyList>(MruFile).Load().First.Value;
                Assert.Equal(MethodEnum.GPO, first.GetDeviceProxyMethodValue());
                Assert.Equal(proxy.Url, first.ListOfProxy.Single());
            }
        }

        [Fact]
        public void ProxyThatWorkedLastIsTriedFirstNextTime()
        {
            using (var refusing = new LocalForwardingProxy(502))
            using (var forwarding = new LocalForwardingProxy())
            {
                _registry.Set(GpoProxyPath, "StaticProxy", refusing.Url)
                         .Set(AgentProxyPath, "StaticProxy", forwarding.Url);

                // The first download tries the GPO proxy, gets 502 and falls back to the agent
                // proxy. The second starts with the agent proxy recorded in the MRU file, so the
                // refusing proxy sees only one request.
                Assert.Equal("hello", HttpHandler.DownloadString(Address, _mruIdentity, 1, 1000, 1000));
                Assert.Equal("hello", HttpHandler.DownloadString(Address, _mruIdentity, 1, 1000, 1000));

                Assert.Single(refusing.Requests);
                Assert.Equal(2, forwarding.Requests.Count);
                Assert.Equal(forwarding.Url, new MRUXmlFileStore<ProxyList>(MruFile).Load().First.Value.ListOfProxy.Single());
            }
        }

        [Fact]
        public void ARequestThatTimesOutIsTriedAgain()
        {
            // The first connection is never answered; the second gets the file.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            Task.Run(() =>
            {
                // The first accepted connection stays open with no reply until the second has been
                // answered, so the first attempt can only time out.
                using (TcpClient unanswered = server.AcceptTcpClient())
                using (TcpClient answered = server.AcceptTcpClient())
                {
                    var reader = new StreamReader(answered.GetStream(), Encoding.ASCII);
                    // The request headers are read up to the blank line before replying.
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 5\r\nConnection: close\r\n\r\nhello");
                    answered.GetStream().Write(reply, 0, reply.Length);
                }
            });
            try
            {
                string address = "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/file";
                // "hello" can only arrive from a further attempt on a new connection.
                Assert.Equal("hello", HttpHandler.DownloadString(address, _mruIdentity, 2, 1, 1));
            }
            finally
            {
                // Stopping the listener ends the accept task if it is still waiting.
                server.Stop();
            }
        }

        public void Dispose()
        {
            _registry.Dispose();
            _origin.Dispose();
            File.Delete(MruFile);
        }
    }

    /// <summary>
    /// An HTTP proxy on 127.0.0.1 for one test: it takes the absolute-URI GET a client sends to a
    /// proxy, records the URI and answers with the origin's reply fetched from 127.0.0.1, or with
    /// the given refusal status.
    /// </summary>
    public sealed class LocalForwardingProxy : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly int _refusal;

        public List<string> Requests { get; } = new List<string>();
        public string Url => "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/";

        public LocalForwardingProxy(int refusal = 0)
        {
            _refusal = refusal;
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = _listener.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        // A request sent to a proxy starts "GET <absolute URI> HTTP/1.1", so the
                        // second field is the full target.
                        string target = reader.ReadLine().Split(' ')[1];
                        while (!string.IsNullOrEmpty(reader.ReadLine()))
                        {
                        }
                        lock (Requests)
                        {
                            Requests.Add(target);
                        }

                        string body = string.Empty;
                        // A refusal status of 0 means forward the request. Any other value is sent
                        // back with an empty body.
                        if (_refusal == 0)
                        {
                            using (var web = new WebClient { Proxy = null })
                            {
                                body = web.DownloadString(new UriBuilder(target) { Host = "127.0.0.1" }.Uri);
                            }
                        }
                        byte[] content = Encoding.UTF8.GetBytes(body);
                        // Connection: close with an exact Content-Length lets the client read the
                        // reply without chunking. The using block closes the socket after each
                        // request.
                        byte[] head = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0} {1}\r\nContent-Length: {2}\r\nConnection: close\r\n\r\n",
                            _refusal == 0 ? 200 : _refusal, _refusal == 0 ? "OK" : "Refused", content.Length));
                        stream.Write(head, 0, head.Length);
                        stream.Write(content, 0, content.Length);
                    }
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        public void Dispose()
        {
            // Stopping the listener makes AcceptTcpClient throw, which ends Serve.
            _listener.Stop();
        }
    }
}
