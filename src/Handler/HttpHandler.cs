/*
 * Downloads the content of a URL over HTTP GET with retries, trying proxies before a direct
 * connection. DownloadString and DownloadData loop over attempts and sleep before each one for a
 * delay from GetExponentialDuration. Each attempt calls ProcessDoGet, which walks the proxy
 * entries found for the address through an MRU store kept per caller identity. For each proxy
 * address it first tries an unauthenticated request; if the failure response calls for
 * authentication, it tries again under the impersonated session user and then with the process's
 * default credentials, and if nothing returns 200 OK it falls back to a direct request.
 * CreateWebRequest performs each single request, and the helpers read the body into bytes or a
 * UTF-8 string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using log4net;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;


namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    public class HttpHandler
    {
        /// <summary>
        /// Default base delay for GetExponentialDuration, used by the download methods' default
        /// arguments.
        /// </summary>
        private const Int32 MinDelayInMillis = 60 * 1000; // 1 min
        /// <summary>
        /// Cap on any single retry delay when callers keep the defaults.
        /// </summary>
        private const Int32 MaxDelayInMillis = 10 * 60 * 1000; // 10 min
        /// <summary>
        /// Timeout applied to every single HTTP request in CreateWebRequest.
        /// </summary>
        private const Int32 RequestTimeout = 30 * 1000; // 30 secs   
        private static readonly ILog LOG = LogManager.GetLogger(typeof(HttpHandler));
        /// <summary>
        /// Writes to the Windows event log when DownloadString gives up.
        /// </summary>
        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(HttpHandler));
        private static readonly TaConfigurationFile _taFileInstance = TaConfigurationFile.Instance;

        /// <summary>
        /// These three properties are set once by the static constructor from configuration.
        /// </summary>
        public static int MinExponentialDelayMS { get; private set; }
        public static int MaxExponentialDelayMS { get; private set; }
        public static int MaxExponentialRetry { get; private set; }

        /// <summary>
        /// Windows API that returns the primary token of the user logged on to the given session;
        /// SetLastError lets a failure code be read with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQueryUserToken(uint sessionId, out SafeTokenHandle Token);

        /// <summary>
        /// Runs once, before the first use of the class. It sets TLS 1.2 on ServicePointManager,
        /// which is application-wide rather than limited to this class. Missing keys fall back to
        /// 60000 ms, 300000 ms (half of MaxDelayInMillis) and 3 retries. An exception here would
        /// surface as a TypeInitializationException on first use.
        /// </summary>
        static HttpHandler()
        {
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            MinExponentialDelayMS = _taFileInstance.ReadInt("transfer.MinExponentialDelayMS") ?? MinDelayInMillis;
            MaxExponentialDelayMS = _taFileInstance.ReadInt("transfer.MaxExponentialDelayMS") ??
                                    (MaxDelayInMillis / 2);
            MaxExponentialRetry = _taFileInstance.ReadInt("transfer.MaxExponentialRetry") ?? 3;
        }

        /// <summary>
        /// Gives 0 for the first attempt, and from the second attempt minDelayInMillis *
        /// 2^failedAttempts capped at maxDelayInMillis. With 60000 and 600000, attempt 2 gives
        /// 240000 and attempt 3 gives 480000, while attempt 4 would be 960000 and is capped to
        /// 600000. Math.Pow works in double, so large attempt counts are capped before the
        /// conversion back to int.
        /// </summary>
        public static int GetExponentialDuration(int failedAttempts, int minDelayInMillis, int maxDelayInMillis)
        {
            int exponentialDurationInMillis = 0;
            if (failedAttempts > 1)
            {
                failedAttempts = Math.Max(0, failedAttempts);

                exponentialDurationInMillis = Convert.ToInt32(Math.Min(minDelayInMillis * Math.Pow(2, failedAttempts),
                    maxDelayInMillis));
                LOG.Info($"Retry-Count [{failedAttempts}].\nDelay [{exponentialDurationInMillis}] ms.");
            }

            return exponentialDurationInMillis;
        }

        /// <summary>
        /// Retries until a non-empty string is read or maxRetries attempts have run, sleeping
        /// before each one as GetExponentialDuration dictates. With the defaults, five attempts
        /// wait 0, 240000, 480000, 600000 and 600000 ms. A timeout, an unreadable body or an empty
        /// body all yield an empty string and lead to another attempt. A maxRetries of zero or less
        /// skips the loop and returns an empty string.
        /// </summary>
        public static string DownloadString(string address,
            string mruIdentity,
            int maxRetries = 5,
            int minDelayInMillis = MinDelayInMillis,
            int maxDelayInMillis = MaxDelayInMillis)
        {
            string downloadString = string.Empty;
            int retryCount = 0;

            // An exception from any attempt leaves the loop at once. This includes a non-timeout
            // WebException from ProcessDoGet and the missing-connection exception. It is logged,
            // written to the Windows event log, and the empty string is returned.
            try
            {
                if (NetworkUtils.HasInternetConnection)
                {
                    // retryCount is increased inside the condition, so it ends at maxRetries + 1
                    // when every attempt fails.
                    while (string.IsNullOrEmpty(downloadString) && (++retryCount) <= maxRetries)
                    {
                        Thread.Sleep(GetExponentialDuration(retryCount, minDelayInMillis, maxDelayInMillis));

                        LOG.Info($"Attempt #{retryCount}");

                        // ProcessDoGet returns null on a timeout; a using on null is allowed, and
                        // GetDownloadString then returns an empty string.
                        using (WebResponse webResponse = ProcessDoGet(address, mruIdentity))
                        {
                            downloadString = GetDownloadString(webResponse);
                        }
                    }
                }
                else
                {
                    throw new Exception("No Internet Available.");
                }
            }
            catch (Exception exception)
            {
                LOG.Error($"Unable to download re-try count {retryCount}\nException : {exception}");
                _logManager.LogWindowsEventError($"Unable to download re-try count {retryCount}\nException : {exception.Message}", WindowsEventCodes.HTTPS_DownloadingError);
            }

            return downloadString;
        }

        /// <summary>
        /// Same retry loop as DownloadString, but each attempt has its own try, so a failed request
        /// is logged and the next attempt still runs. The loop ends on the first non-null array,
        /// and an empty body gives an empty, non-null array. Only the missing-connection exception
        /// reaches the caller, through the outer catch.
        /// </summary>
        public static byte[] DownloadData(string address,
            string mruIdentity,
            int maxRetries = 5,
            int minDelayInMillis = MinDelayInMillis,
            int maxDelayInMillis = MaxDelayInMillis)
        {
            byte[] downloadData = null;
            try
            {
                var retryCount = 0;
                if (NetworkUtils.HasInternetConnection)
                {
                    while (downloadData == null && (++retryCount) <= maxRetries)
                    {
                        Thread.Sleep(GetExponentialDuration(retryCount, minDelayInMillis, maxDelayInMillis));

                        LOG.Info($"Attempt #{retryCount}");

                        try
                        {
                            using (WebResponse webResponse = ProcessDoGet(address, mruIdentity))
                            {
                                downloadData = GetDownloadData(webResponse);
                            }
                        }
                        catch (Exception exception)
                        {
                            LOG.Error($"Unable to download re-try count {retryCount}\nException : {exception}");
                        }
                    }
                }
                else
                {
                    throw new Exception("No Internet Available.");
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return downloadData;
        }

        #region === Proxy related functionality ===

        /// <summary>
        /// Returns a response for address, or null when the last request timed out. The decision
        /// object from GetProxyOpDecisionInstance records whether a proxy was found and which route
        /// worked. Non-timeout exceptions reach the caller, including a WebException from the
        /// direct request for an error status.
        /// </summary>
        private static WebResponse ProcessDoGet(string address, string callerMRUIdentity)
        {
            WebResponse webResponse = null;
            bool processed = false;
            try
            {
                if (NetworkUtils.HasInternetConnection)
                {
                    // Proxy entries for this address; null or an empty list skips straight to the
                    // direct request below.
                    var proxies = Proxy.GetAllProxyURLList(address);
                    ProxyOutputDecision decision = ProxyOutputDecision.GetProxyOpDecisionInstance();
                    decision.IsCurrentProxyPresent = proxies != null && proxies.Count > 0;

                    if (proxies != null && proxies.Count > 0)
                    {
                        // The MRU file path includes the caller identity, so each caller identity
                        // has its own MRU file under the MRU folder.
                        string mruFilepathWithIdentity = Path.Combine(TouchpointAnalyticsClientConstants.MRUFolderPath, callerMRUIdentity);
                        MRUXmlFileStore<ProxyList> mruStore = new MRUXmlFileStore<ProxyList>(mruFilepathWithIdentity);

                        MRUAction<ProxyList> proxyMru = new MRUAction<ProxyList>(proxies, new ProxyObjectComparer(), mruStore);

                        // The loop body is empty; the work is done by the lambda given to
                        // TryNextAction, which returns true once a proxy address gives 200 OK. The
                        // lambda writes the captured webResponse, so after the loop it holds the
                        // last response obtained, whether OK or not.
                        foreach (ProxyList proxy in proxyMru.TryNextAction(proxyInfo =>
                        {
                            // A null address list is treated as empty, and blank addresses are
                            // skipped.
                            foreach (string proxyAddress in proxyInfo.ListOfProxy ?? new List<string>())
                            {
                                if (!string.IsNullOrWhiteSpace(proxyAddress))
                                {
                                    bool proxyNeedsAuth = false;

                                    #region === Check if proxy is without authentication ===

                                    LOG.Warn("Trying Without Auth Proxy...");

                                    try
                                    {
                                        LOG.Warn($"Retrieved Address = {address} Proxy =  {proxyAddress}");
                                        // First try without credentials. GetResponse throws a
                                        // WebException for error statuses, so a proxy demanding
                                        // authentication shows up in the catch below rather than
                                        // in the status check.
                                        webResponse = CreateWebRequest(address, proxyAddress);

                                        if (webResponse != null)
                                        {
                                            HttpWebResponse httpWebResp = (HttpWebResponse)webResponse;

                                            if (httpWebResp.StatusCode == HttpStatusCode.OK)
                                            {
                                                return true;
                                            }
                                            else
                                            {
                                                LOG.Warn($"HttpWebResponse =  {httpWebResp.StatusCode}");
                                            }
                                        }
                                    }
                                    catch (WebException webException)
                                    {
                                        // The failed response decides whether an authenticated
                                        // attempt is worth making. With no response at all, such
                                        // as a name-resolution failure, proxyNeedsAuth stays false
                                        // and the next address is tried.
                                        HttpWebResponse httpWebResp = (HttpWebResponse)webException.Response;
                                        if (webException.Response != null)
                                        {
                                            proxyNeedsAuth = Proxy.CheckValidNTMLAuthProxyProtocol(httpWebResp);
                                            // Closed so the error response does not hold its connection.
                                            webException.Response.Close();
                                        }
                                        LOG.Warn($"Web Exception when trying to retrieve remote content. Details: {webException.Message}");
                                    }
                                    catch (Exception exception)
                                    {
                                        // Some failures arrive wrapped; an inner WebException that
                                        // carries a response is examined the same way as above.
                                        string message =
                                            $"General Exception when trying to retrieve remote content. Details: {exception.Message}";
                                        if (exception.InnerException != null)
                                        {
                                            if (exception.InnerException is WebException innerWebException)
                                            {
                                                HttpWebResponse httpWebResp = (HttpWebResponse)innerWebException.Response;
                                                if (innerWebException.Response != null)
                                                {
                                                    proxyNeedsAuth = Proxy.CheckValidNTMLAuthProxyProtocol(httpWebResp);
                                                    innerWebException.Response.Close();
                                                }
                                            }

                                            message += $", Inner Exception: {exception.InnerException.Message}";
                                        }

                                        LOG.Warn(message);
                                    }
                                    LOG.Warn($"Use Auth Proxy: {proxyNeedsAuth}");

                                    #endregion

                                    // User-based and computer-based authentication are tried in
                                    // that order. If the user attempt does not return OK, control
                                    // falls through to the computer attempt when that one is
                                    // enabled.
                                    if (proxyNeedsAuth)
                                    {
                                        #region === Check User Authenticated Proxy ===
                                        if (Proxy.IsEnableUserAuthProxy())
                                        {
                                            LOG.Warn("User Auth Proxy: Enabled");
                                            try
                                            {
                                                // Takes the token of the user in the active session,
                                                // so the proxy sees that user's credentials.
                                                uint dwSessionId = InteractiveProcess.GetActiveSessionId();

                                                LOG.Warn($"GetSid() dwSessionId = {dwSessionId}");

                                                bool returnValue = WTSQueryUserToken(dwSessionId, out SafeTokenHandle safeTokenHandle);

                                                LOG.Warn($"Logon User Token called.");

                                                // On failure the Win32 error is logged, and this
                                                // address goes on to the computer-account attempt if
                                                // that is enabled.
                                                if (returnValue == false)
                                                {
                                                    int errorCode = Marshal.GetLastWin32Error();
                                                    LOG.Warn($"Logon User Token failed with error code : {errorCode}");

                                                }
                                                else
                                                {
                                                    using (safeTokenHandle)
                                                    {
                                                        LOG.Warn($"Did LogonUser Succeed? {(returnValue ? "Yes" : "No")}");
                                                        LOG.Warn($"Value of Windows NT token: {safeTokenHandle}");
                                                        LOG.Warn("Before impersonation: " + WindowsIdentity.GetCurrent().Name);

                                                        // Impersonate the user and perform the following
                                                        using (WindowsIdentity newId = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()))
                                                        {
                                                            // Only the request itself runs under the
                                                            // impersonated identity; the using blocks revert it
                                                            // and release the identity before the status is
                                                            // checked.
                                                            using (var impersonatedUser = newId.Impersonate())
                                                            {
                                                                LOG.Warn("After impersonation: " + WindowsIdentity.GetCurrent().Name);

                                                                try
                                                                {
                                                                    LOG.Warn($"Retrieved Address = {address} Proxy =  {proxyAddress}");
                                                                    // bAuth true makes the proxy use the default
                                                                    // credentials of the current, impersonated identity.
                                                                    webResponse = CreateWebRequest(address, proxyAddress, true);
                                                                }
                                                                catch (WebException webException)
                                                                {
                                                                    // The error response is closed so its connection is
                                                                    // released, and the attempt counts as failed.
                                                                    webException.Response?.Close();
                                                                    LOG.Warn($"Web Exception when trying to retrieve remote content. Details: {webException.Message}");
                                                                }
                                                                catch (Exception exception)
                                                                {
                                                                    LOG.Warn($"General Exception when trying to retrieve remote content. Details: {exception.Message}");
                                                                }
                                                            }
                                                        }

                                                        // outside the context
                                                        LOG.Warn("After closing the context: " + WindowsIdentity.GetCurrent().Name);

                                                        // If this request threw, webResponse may still hold
                                                        // the response of the unauthenticated attempt; only
                                                        // a 200 OK status ends the search.
                                                        if (webResponse != null)
                                                        {
                                                            HttpWebResponse httpWebResp = (HttpWebResponse)webResponse;

                                                            if (httpWebResp.StatusCode == HttpStatusCode.OK)
                                                            {
                                                                return true;
                                                            }
                                                            else
                                                            {
                                                                LOG.Warn($"HttpWebResponse =  {httpWebResp.StatusCode}");
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception exception)
                                            {
                                                LOG.Warn($"General Exception when trying to impersonate user. Details: {exception.Message}");
                                            }
                                        }
                                        #endregion

                                        #region === Check Computer Account Authenticated Proxy ===
                                        // Runs outside impersonation, so the default credentials
                                        // are those of the process's own identity.
                                        if (Proxy.IsEnableComputerAuthProxy())
                                        {
                                            LOG.Warn("Computer Auth Proxy: Enabled");
                                            try
                                            {
                                                LOG.Warn($"Retrieved Address = {address} Proxy =  {proxyAddress}");
                                                webResponse = CreateWebRequest(address, proxyAddress, true);

                                                if (webResponse != null)
                                                {
                                                    HttpWebResponse httpWebResp = (HttpWebResponse)webResponse;

                                                    if (httpWebResp.StatusCode == HttpStatusCode.OK)
                                                    {
                                                        return true;
                                                    }
                                                    else
                                                    {
                                                        LOG.Warn($"HttpWebResponse =  {httpWebResp.StatusCode}");
                                                    }
                                                }
                                            }
                                            catch (WebException webException)
                                            {
                                                webException.Response?.Close();
                                                LOG.Warn($"Web Exception when trying to retrieve remote content. Details: {webException.Message}");
                                            }
                                            catch (Exception exception)
                                            {
                                                LOG.Warn($"General Exception when trying to retrieve remote content. Details: {exception.Message}");
                                            }

                                        }
                                        #endregion
                                    }
                                }
                            }
                            // Every address of this entry failed, and returning false reports that
                            // to TryNextAction.
                            return false;
                        }))
                        {
                        }

                        // Only a 200 OK response counts as success for the proxy route.
                        if (webResponse != null && ((HttpWebResponse)webResponse).StatusCode == HttpStatusCode.OK)
                            processed = true;
                    }

                    // The flags are first set for the proxy outcome; HadDirectWorked and
                    // HadNothingWorked are recomputed if the direct request runs.
                    decision.HadProxyWorked = processed;
                    decision.HadDirectWorked = false;
                    decision.HadNothingWorked = !processed;
                    if (processed == false)
                    {
                        LOG.Info("Default web-request call, without proxy");
                        // Direct request with no explicit proxy, so WebRequest's default proxy
                        // settings apply. A timeout gives null and sets HadNothingWorked, while an
                        // error status throws and reaches the caller.
                        webResponse = CreateWebRequest(address);
                        decision.HadDirectWorked = webResponse != null && ((HttpWebResponse)webResponse).StatusCode == HttpStatusCode.OK;
                        decision.HadNothingWorked = !decision.HadDirectWorked;
                    }
                }
                else
                {
                    throw new Exception("No Internet Available.");
                }
            }
            catch (Exception exception)
            {
                // A timeout is recognized by its WebException status, whatever the language of its
                // message, and produces a null response instead of an exception. Anything else
                // reaches the caller.
                if (!(exception is WebException webException && webException.Status == WebExceptionStatus.Timeout))
                    throw exception;
            }

            return webResponse;
        }

        /// <summary>
        /// Sends one GET with a 30-second timeout, optionally through sProxy. A timeout returns
        /// null, while any other failure is rethrown, including a WebException for an error status.
        /// </summary>
        private static WebResponse CreateWebRequest(string address, string sProxy = null, bool bAuth = false)
        {
            WebResponse webResponse = null;
            try
            {
                var webRequest = WebRequest.Create(address);
                if (sProxy != null)
                {
                    WebProxy webProxy = new WebProxy(sProxy);
                    // Sends local addresses through the proxy as well.
                    webProxy.BypassProxyOnLocal = false;

                    if (bAuth)
                    {
                        webProxy.UseDefaultCredentials = true;
                        webProxy.Credentials = CredentialCache.DefaultCredentials;
                    }
                    webRequest.Proxy = webProxy;
                }

                webRequest.Method = "Get";
                // 30 seconds per request. The timeout is recognized by its status in the catch
                // below, and the method returns null rather than throwing.
                webRequest.Timeout = RequestTimeout;

                webResponse = webRequest.GetResponse();
            }
            catch (Exception exception)
            {
                if (!(exception is WebException webException && webException.Status == WebExceptionStatus.Timeout))
                    throw exception;
            }
            return webResponse;
        }
        #endregion


        #region === Helper Functions ===
        #region === Download methods ===
        /// <summary>
        /// Reads the whole response body into memory. A null response or any read error is logged
        /// and gives null, and disposing the response stays with the caller.
        /// </summary>
        private static byte[] GetDownloadData(WebResponse webResponse)
        {
            byte[] downloadData = null;
            try
            {
                using (var memoryStream = new MemoryStream())
                {
                    webResponse.GetResponseStream().CopyTo(memoryStream);
                    downloadData = memoryStream.ToArray();
                }
            }
            catch (Exception exception)
            {
                LOG.Error(exception);
            }
            return downloadData;
        }

        /// <summary>
        /// Decodes the body as UTF-8 whatever charset the response declares. When GetDownloadData
        /// gives null, GetString throws; that exception is caught and yields an empty string, which
        /// DownloadString treats as a failed attempt.
        /// </summary>
        private static string GetDownloadString(WebResponse webResponse)
        {
            string downloadString = string.Empty;
            try
            {
                var downloadData = GetDownloadData(webResponse);
                downloadString = Encoding.UTF8.GetString(downloadData);

            }
            catch (Exception exception)
            {
                LOG.Error("Unable to Post Request." + exception);
            }
            return downloadString;
        }
        #endregion
        #endregion
    }
}
