using System;
using System.Threading;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
	/// <summary>
	/// Non-blocking lock for a using block: if another thread holds lockObject, HasLock stays false and
	/// callers skip the work instead of waiting.
	/// </summary>
	public class TryLock : IDisposable
	{
		private object locked;
		public bool HasLock { get; private set; }

		public TryLock(object lockObject)
		{
			try
			{
				if (Monitor.TryEnter(lockObject))
				{
					HasLock = true;
					locked = lockObject;
				}
			}
			catch { }
		}

		/// <summary>
		/// Exits only when this instance entered, so disposing a failed attempt never releases
		/// another holder's lock.
		/// </summary>
		public void Dispose()
		{
			if (HasLock)
			{
				try
				{
					Monitor.Exit(locked);
					locked = null;
					HasLock = false;
				}
				catch
				{ }
			}
		}
	}
}
