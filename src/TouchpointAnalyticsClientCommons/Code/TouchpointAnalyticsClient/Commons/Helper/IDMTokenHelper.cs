/*
 * Obtains an authentication token from a local agent over a named pipe through one shared
 * instance. GetAuthToken returns the cached token while it is more than five minutes from expiry.
 * Otherwise it opens a new pipe client, signs in, sends a token request and polls for up to ten
 * minutes until the message handler stores a reply in AuthToken, then disconnects. It returns null
 * for an unenrolled device, a timeout or any failure.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Model;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper
{
    public class IDMTokenHelper
    {
        private static readonly IDMTokenHelper instance;
        private static readonly ILog LOG;
        private static readonly IEventLog _logManager;
        private NamedPipeClient _pipe;

        static IDMTokenHelper()
        {
            LOG = LogManager.GetLogger(typeof(IDMTokenHelper));
            _logManager = EventLogManager.GetEventLogWrapper(typeof(IDMTokenHelper));
            // Built once with the agent's server pipe name; the constructor is private, so Get is
            // the only access.
            instance = new IDMTokenHelper(LHAgentLocalMessage.ServerPipeName);
        }

        public static IDMTokenHelper Get
        {
            get { return instance; }
        }

        /// <summary>
        ///     Return null if device is not enrolled.
        ///     Callers are served one at a time, as they share the pipe and the awaited token.
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public string GetAuthToken()
        {
            try
            {
                if (!DaasHelper.DeviceIsEnrolled)
                {
                    //no need to interogate further for IDM tokens if device is not enrolled
                    return null;
                }

                //use the current authentication token if it's not expired.
                if (AuthToken != null && !IsExpired(AuthToken.Token))
                {
                    return AuthToken.Token;
                }

                // Cleared first so the wait loop can tell a fresh reply from the old token; a
                // stale value would end the wait at once.
                AuthToken = null;

                //create connection
                if (Connect())
                {
                    //signin to lhagent
                    if (SignInToLHAgent() && SendGetTokenRequest())
                    {
                        int timeoutMs = (int) TimeSpan.FromMinutes(10).TotalMilliseconds;
                        int startTickCount = Environment.TickCount;
                        // Polls once a second for at most 600,000 ms; elapsed time is a difference
                        // of TickCount values, which stays correct across TickCount's wraparound
                        // under unchecked int arithmetic.
                        while (Environment.TickCount - startTickCount < timeoutMs && AuthToken == null)
                        {
                            Thread.Sleep(1000);
                        }
                    }
                    
                    //Disconnect from lhagent
                    Disconnect();
                }

                if (AuthToken != null)
                {
                    return AuthToken.Token;
                }
            }
            catch (Exception e)
            {
                string eMessage = "Exception while getting auth token:" + e;
                LOG.Error(eMessage);
                // Failures are logged to both log4net and the Windows event log, and the method
                // falls through to return null.
                _logManager.LogWindowsEventError(eMessage, WindowsEventCodes.IDMToken_GettingAuthTokenError);
            }

            return null;
        }

        public AuthToken AuthToken { get; set; }

        #region private methods
        private string _pipeListenerName = string.Empty;

        private IDMTokenHelper(string pPipeListener)
        {
            _pipeListenerName = pPipeListener;
        }

        private bool IsExpired(string authToken)
        {
            try
            {
                // Reads the middle dot-separated segment of the JWT, its payload, and maps the
                // base64url characters '-' and '_' to '+' and '/'.
                int _start = authToken.IndexOf(".");
                int _end = authToken.IndexOf(".", _start + 1);
                string _jsonString = authToken.Substring(_start + 1, _end - (_start + 1)).Replace('-', '+').Replace('_', '/');
                // Restores '=' padding to a multiple of four: a 10-character segment gets 2, a
                // 12-character one none.
                _jsonString = _jsonString.PadRight(_jsonString.Length + (4 - _jsonString.Length % 4) % 4, '=');
                string _jsonContent = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(_jsonString)))["exp"].ToString();
                DateTime _expirationDate = new DateTime(1970, 1, 1, 00, 00, 00, 0, DateTimeKind.Utc).AddSeconds(long.Parse(_jsonContent));

                // consider a "safety interval" of 5 minutes 
                if (_expirationDate.Subtract(TimeSpan.FromMinutes(5)) > DateTime.UtcNow)
                {
                    // Valid only if the 'exp' time (seconds since the Unix epoch, UTC) minus five
                    // minutes is still after now: with exp 10:00 and now 09:56, 09:55 is not
                    // later, so the token counts as expired.
                    return false;
                }
            }
            catch (Exception ex)
            {
                LOG.Error("Exception while validating auth token" + ex);
            }

            // Any parse failure, such as a token without two dots or without 'exp', also counts as
            // expired, which forces a new request.
            return true;
        }

        private bool Connect()
        {
            // A new client for each request; handlers are attached before Start so replies are
            // handled from the moment the client runs.
            _pipe = new NamedPipeClient(_pipeListenerName, false);

            _pipe.DisconnectedEvent += OnDisconnected;
            _pipe.MessageReceived += OnMessageReceived;

            return _pipe.Start();
        }
        private void Disconnect()
        {
            // Handlers are detached after stopping, so this client no longer updates AuthToken.
            _pipe.Stop();

            _pipe.DisconnectedEvent -= OnDisconnected;
            _pipe.MessageReceived -= OnMessageReceived;
        }

        private bool SignInToLHAgent()
        {
            return _pipe.SendMessage((LHAgentLocalMessage.TAName + ";" + LHAgentLocalMessage.ProtocolVersion));
        }

        private bool SendGetTokenRequest()
        {
            // The request carries an empty AuthToken tagged with its CreatorClass, serialized to
            // JSON and embedded as a string in the outer message, which is serialized again.
            LHAgentLocalMessage localMessage = new LHAgentLocalMessage();
            AuthToken token = new AuthToken();

            token.CreatorClass = AuthToken.ClassName;
            localMessage.Class = AuthToken.ClassName;
            localMessage.To = LHAgentLocalMessage.AgentName;
            localMessage.From = LHAgentLocalMessage.TAName;
            localMessage.Object = JsonConvert.SerializeObject(token);

            return _pipe.SendMessage(JsonConvert.SerializeObject(localMessage));
        }

        /// <summary>
        /// Nothing happens on disconnect; a dropped pipe leaves the wait loop to run until its
        /// timeout.
        /// </summary>
        protected void OnDisconnected(AbstractConnectionService pPipeStream)
        {
        }

        protected string OnMessageReceived(AbstractConnectionService sender, string pMessage)
        {
            try
            {
                LHAgentLocalMessage localMessage = JsonConvert.DeserializeObject<LHAgentLocalMessage>(pMessage);
                // Every received message is taken as a token reply: its Object is deserialized
                // into AuthToken, and a non-null result ends the wait loop. On an exception
                // AuthToken keeps its value.
                AuthToken = JsonConvert.DeserializeObject<AuthToken>(localMessage.Object);
            }
            catch (Exception e)
            {
                LOG.Error("Exception while deserializing local message:" + e);
            }

            return pMessage;
        }
        #endregion
    }
}
