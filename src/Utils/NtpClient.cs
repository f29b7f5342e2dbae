using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Diagnostics;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Get the Network Time from time server.
    /// </summary>
    /// <remarks>removed references to Component model to avoid intializing Microsoft Winsock object for Service-Layer as it requires Desktop-Interaction to be enabled.</remarks>
    public class NtpClient
    {
        /// <summary>
        /// NTP servers listen on UDP port 123, the standard NTP port.
        /// </summary>
        private const int ntpPort = 123;
        /// <summary>
        /// Each UDP attempt waits at most 2000 ms for the reply before Receive throws and the
        /// attempt counts as failed.
        /// </summary>
        private static readonly int socketTimeoutMS = 2000;
        /// <summary>
        /// GetNetworkTime makes three UDP attempts. In the worst case that is about 3 × (2000 +
        /// 200) = 6600 ms, plus DNS time, before it falls back to HTTPS.
        /// </summary>
        private static readonly int numRetries = 3;
        private static readonly int socketRetryTimeoutMS = 200;
        /// <summary>
        /// Timeout in Milliseconds
        /// </summary>
        public static readonly int nistTimeout = 10000;

        /// <summary>
        /// All members are static, so the type is never instantiated.
        /// </summary>
        private NtpClient()
        {
        }
        
        /// <summary>
        /// Performs an HTTP HEAD request to endpoint defined in the optional parameter.  This method will parse out the "date" field from 
        /// the returned HTTP headers which will provide the time from the given endpoint.  In the event of an exception, the method
        /// will return a dummy date of 01/01/1970.
        /// </summary>
        /// <param name="httpSource">Optional valid HTTPS source (i.e. https://www.somewhere.com)</param>
        /// <returns>A valid DateTime object of the time obtained from the endpoint.  Returns 01/01/1970 in the event of timeout or
        /// excpetion.</returns>        
        public static DateTime GetHttpTime(string httpSource = "https://www.microsoft.com")
        {
            // Every path overwrites this value. A failure yields the 1970-01-01 value, and no
            // exception reaches the caller.
            DateTime parsedDate = DateTime.MinValue;

            try
            {

                if (!httpSource.StartsWith("http"))
                {
                    httpSource = httpSource.Insert(0, "https://");
                }

                // Add support for TLS 1.2
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // The protocol setting above is process-wide and replaces every other enabled
                // protocol, so it affects all later ServicePointManager requests in the process.
                using (WebResponse webResponse = WebRequest.Create(httpSource).GetResponse())
                {
                    // UTC info is automatically handled with the respective conversion in ParseExact. 
                    // No need for a subsequent call to ToUniversalTime()
                    parsedDate = DateTime.ParseExact(webResponse.Headers["date"],
                            "ddd, dd MMM yyyy HH:mm:ss 'GMT'",
                            CultureInfo.InvariantCulture.DateTimeFormat,
                            DateTimeStyles.AssumeUniversal);
                }

            }
            catch (Exception ex)
            {
                // If any exception is thrown, return a "None-Time" to indicate something went wrong.
                parsedDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // Callers detect failure by comparing against 1970-01-01, not by catching
                // exceptions.
                EventLogUtils.WriteEntryInEvents(string.Format("Could not retrieve Network Time data from Endpoint {0}.  Msg: {1}", httpSource, ex.Message), EventLogEntryType.Warning, WindowsEventCodes.Network);
            }

            // ParseExact with AssumeUniversal alone returns local time, and this converts it back
            // to UTC; the failure value is already UTC and stays 1970-01-01.
            return parsedDate.ToUniversalTime();
        }

        /// <summary>
        /// Retrieves the actual net-time from from NIST.gov.  Timeout is set to 10 seconds.  Uses GET.
        /// </summary>
        /// <returns>A valid DateTime.  Returns 01/01/1970 in the event of any exception.</returns>
        public static DateTime GetNistTime()
        {
            DateTime dateTime = DateTime.MinValue;

            try
            {
                //Add Support for TLS 1.2
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // The body is expected to hold a time="..." attribute, which is parsed below.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(@"https://nist.time.gov/actualtime.cgi?lzbc=siqm9b");
                request.Method = "GET";
                request.Accept = "text/html, application/xhtml+xml, */*";
                request.UserAgent = "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.1; Trident/6.0)";
                request.ContentType = "application/x-www-form-urlencoded";
                // Caching is bypassed so that a stored response can never supply an old time.
                request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                // This timeout of 10000 ms bounds GetResponse.
                request.Timeout = NtpClient.nistTimeout;

                HttpWebResponse webResponse = (HttpWebResponse)request.GetResponse();

                // A non-OK status that throws no exception leaves DateTime.MinValue, not the 1970
                // value.
                if (webResponse.StatusCode == HttpStatusCode.OK)
                {
                    StreamReader stream = new StreamReader(webResponse.GetResponseStream());
                    // The regex takes the text between time=" and the next quote. With no match
                    // the value is empty, Convert.ToInt64 throws, and the catch returns 1970.
                    Match match = Regex.Match(stream.ReadToEnd(), @"(?<=\btime="")[^""]*");

                    // time is reported in microseconds since 1-1-1970
                    double milliseconds = Convert.ToInt64(match.Value) / 1000.0;
                    // Example: 1,000,000 microseconds becomes 1000 ms, one second after midnight
                    // on 1 Jan 1970. The result has Kind Unspecified.
                    dateTime = new DateTime(1970, 1, 1).AddMilliseconds(milliseconds);
                }
            }
            catch (Exception ex)
            {
                dateTime = new DateTime(1970, 1, 1);
                EventLogUtils.WriteEntryInEvents(string.Format("Could not retrieve NTP data from NIST.  Msg: {0}", ex.Message), EventLogEntryType.Warning, WindowsEventCodes.Network);
            }

            return dateTime;
        }

        /// <summary>
        /// Retrieves the actual net-time from the given host over UDP, retrying a few times. 
        /// If UDP to the host fails (for example blocked by an enterprise firewall), the time 
        /// is taken from an HTTPS request instead.
        /// </summary>
        /// <param name="ntpServer">Network Time Server.</param>
        /// <returns>UTC Datetime.  Upon timeout, will get time from trusted known source.</returns>
        /// <remarks>
        /// Discussion #4 for details https://codereview.stackexchange.com/questions/171303/getting-over-the-bogus-ntp-timestamp-20-bytes-threshold-here
        /// Removed heavyweight microsoft classes for WINSOCK - https://stackoverflow.com/questions/2174178/how-do-i-use-async-await-with-networkstream-readasync-writeasync-and-tcpclien
        /// </remarks>
        public static DateTime GetNetworkTime(string ntpServer)
        {

            int retries = 0;
            byte[] ntpData;
            DateTime networkDateTime;
            IPEndPoint ipEndPoint;
            ulong intPart;
            ulong fractPart;

            // The post-increment gives exactly numRetries attempts. After the last failure the
            // loop exits to the HTTPS fallback.
            while (retries++ < numRetries)
            {
                try
                {
                    // NTP-messages are udp-based and sent to
                    // port 123. NTP-sever replies with udp-based packet back to requester based on information
                    // provided in the NTP client request. Thus, make certain your firewall isn't blocking udp
                    // requests and replies.

                    // Set NTP request message. The query has to have the 1st bit equal to 00 (leap indicator), the
                    // next 3 bits at 011 (NTP version 3) and the last 3 bits at 011 (client mode value). This
                    // results in 00011011 or 0x1B.
                    ntpData = new byte[48];
                    ntpData[0] = 0x1B;


                    // Only the first resolved address is used. The socket is IPv4, so that address
                    // must be IPv4 for the attempt to succeed.
                    ipEndPoint = new IPEndPoint(Dns.GetHostEntry(ntpServer).AddressList[0], ntpPort) { };
                    Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
                    {
                        ReceiveTimeout = socketTimeoutMS
                    };

                    // Connect on a UDP socket only fixes the default remote endpoint, so Send and
                    // Receive need no address.
                    socket.Connect(ipEndPoint);
                    socket.Send(ntpData);
                    socket.Receive(ntpData);
                    socket.Close();


                    // Offset to get to the "Transmit Timestamp" field (time at which the reply 
                    // departed the server for the client, in 64-bit timestamp format."

                    // Get the seconds part
                    intPart = (((ulong)ntpData[40]) << 24) | (((ulong)ntpData[41]) << 16) | (((ulong)ntpData[42]) << 8) | (ulong)ntpData[43];

                    // Get the seconds fraction
                    fractPart = (((ulong)ntpData[44]) << 24) | (((ulong)ntpData[45]) << 16) | (((ulong)ntpData[46]) << 8) | (ulong)ntpData[47];

                    // Get UTC Object
                    ulong milliseconds = (intPart * 1000) + ((fractPart * 1000) / 0x100000000L);

                    // **UTC** time
                    var ntpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // Example: fractPart 0x80000000 adds 500 ms, because 0x80000000 × 1000 / 2^32
                    // = 500. intPart counts whole seconds since 1900-01-01 UTC.
                    networkDateTime = ntpEpoch.AddMilliseconds((long)milliseconds);

                    // The value already has Kind Utc, so this leaves it unchanged.
                    return networkDateTime.ToUniversalTime();
                }
                catch(Exception ex)
                {
                    // The pause comes before logging, and each failed attempt writes its own
                    // warning event.
                    Thread.Sleep(socketRetryTimeoutMS);
                    EventLogUtils.WriteEntryInEvents(string.Format("Could not retrieve NTP data from {0} retrying.  Msg: {1}", ntpServer, ex.Message), EventLogEntryType.Warning, WindowsEventCodes.Network);
                }
            }

            // HTTP Request to the Web if unable to get data from UDP.  
            return GetHttpTime("https://www.microsoft.com");
        }
    }
}
