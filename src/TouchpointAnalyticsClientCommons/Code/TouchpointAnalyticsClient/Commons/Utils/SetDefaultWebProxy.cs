using System;
using System.Net;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
	/// <summary>
	/// Swaps WebRequest.DefaultWebProxy, which is process-wide, for the lifetime of a using block.
	/// Nested or concurrent scopes must dispose in reverse order or the wrong proxy is restored.
	/// </summary>
	public class SetDefaultWebProxy : IDisposable
	{
		public IWebProxy PrevProxy { get; private set; }
		public WebProxy CurrentProxy { get; private set; }

		public SetDefaultWebProxy(WebProxy webProxy, bool bAuth = false)
		{
			PrevProxy = WebRequest.DefaultWebProxy;

			// The passed proxy is changed in place, so the caller's object keeps these settings.
			webProxy.BypassProxyOnLocal = false;
			if (bAuth)
			{
				webProxy.UseDefaultCredentials = true;
				webProxy.Credentials = CredentialCache.DefaultCredentials;
			}

			WebRequest.DefaultWebProxy = webProxy;
			CurrentProxy = webProxy;
		}

		public void Dispose()
		{
			// Restores the captured proxy; CurrentProxy is left set.
			WebRequest.DefaultWebProxy = PrevProxy;
		}
	}
}
