/*
 * Keeps per-provider last execution and refresh times and decides whether a provider is due for
 * its configured frequency. The constructor first validates the JSON history file against
 * `HashStore`, deleting it on mismatch, and then loads it. Callers ask
 * `ShouldExecute`/`ShouldRefresh`, report completions with
 * `FinishedProviderRun`/`FinishedProviderRefresh`, and persist with `SaveExecutedProviders`.
 * Completions update both the persisted history list and a dictionary of providers handled in this
 * process; `_thisLock` guards writes to both and the serialization step.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
	public class LastExecutionUtils
	{
		private readonly ILog LOG = LogManager.GetLogger(typeof(LastExecutionUtils));
		/// <summary>
		/// Supplies the current time only to `ShouldExecute` and `ShouldRefresh`; the `Finished*`
		/// methods stamp `DateTime.Now` directly.
		/// </summary>
		private Func<DateTime> _dateProvider;
		private string _executionsFilePath;
		/// <summary>
		/// Persisted history of all providers as loaded from and saved to the JSON file; it is
		/// never null after construction.
		/// </summary>
		private List<ProviderExecution> _providerExecutions;
		private object _thisLock = new object();
		/// <summary>
		/// Keyed by provider name, this holds only providers that finished a run or refresh since
		/// this object was created.
		/// </summary>
		private Dictionary<string, ProviderExecution> _currentlyExecutedProviders = new Dictionary<string, ProviderExecution>();

		public LastExecutionUtils()
			: this(TouchpointAnalyticsClientConstants.ProviderExecutionsFilePath, () => DateTime.Now)
		{ }

		internal LastExecutionUtils(string executionFilePath, Func<DateTime> dateProvider)
		{
			// Validation runs before loading, so a file whose hash does not match is deleted and
			// the load below then yields an empty history.
			ValidateExecutionFileHash(executionFilePath);
			_executionsFilePath = executionFilePath;
			_providerExecutions = LoadExecutionFile(executionFilePath);
			_dateProvider = dateProvider;
		}

		/// <summary>
		/// Returns an empty list when the file is missing, blank, holds invalid JSON, or
		/// deserializes to null, so callers never get null.
		/// </summary>
		private List<ProviderExecution> LoadExecutionFile(string executionFilePath)
		{
			List<ProviderExecution> providerExecutions = null;
			try
			{
				FileInfo executionFileInfo = new FileInfo(executionFilePath);
				if (executionFileInfo.Exists)
				{
					string fileContent = FileSystemUtils.ReadLineWithPermission(executionFileInfo.FullName);
					if (!String.IsNullOrEmpty(fileContent) && !String.IsNullOrWhiteSpace(fileContent))
					{
						providerExecutions = JsonConvert.DeserializeObject<List<ProviderExecution>>(fileContent);
					}
				}
			}
			catch (Exception e)
			{
				LOG.Error("Unable to deserialize provider execution file. Reason: " + e.Message);
				LOG.Debug(e.StackTrace);
			}

			return providerExecutions ?? new List<ProviderExecution>();
		}

		/// <summary>
		/// Any exception from `HashStore` is treated as a mismatch, so the file is deleted and
		/// every provider is later seen as never run, which makes it due. A failed delete is only
		/// logged.
		/// </summary>
		private void ValidateExecutionFileHash(string filePath)
		{
			HashStore.HashMatchingResult hashComparisonResult;
			try
			{
				hashComparisonResult = HashStore.Instance.Validate(filePath);
			}
			catch (Exception exception)
			{
				LOG.Error("Unable to validate provider execution file. Reason: " + exception.Message);
				LOG.Debug(exception.StackTrace);
				hashComparisonResult = HashStore.HashMatchingResult.DOESNT_MATCH;
			}

			try
			{
				if (hashComparisonResult == HashStore.HashMatchingResult.DOESNT_MATCH)
				{
					LOG.Warn("Provider Executions file has been tampered with. Deleting it");
					FileSystemUtils.DeleteFile(filePath);
				}
			}
			catch (Exception exception)
			{
				LOG.Error("Unable to Delete provider execution file. Reason: " + exception.Message);
				LOG.Debug(exception.StackTrace);
			}
		}

		public int NrProvidersImpacted
		{
			get
			{
				lock (_thisLock)
				{
					return _currentlyExecutedProviders.Count;
				}
			}
		}

		/// <summary>
		/// Returns a new list made under the lock; the `ProviderExecution` objects in it are still
		/// shared with this class.
		/// </summary>
		public List<ProviderExecution> ExecutedProviders
		{
			get
			{
				lock (_thisLock)
				{
					return _currentlyExecutedProviders.Values.ToList();
				}
			}
		}

		/// <summary>
		/// Drops the time of day: a run stored at 18:30 comes back as midnight of that day, so a
		/// check at 09:00 the next day sees 33 hours elapsed. It reads `_providerExecutions`
		/// without taking `_thisLock`.
		/// </summary>
		public DateTime? LastExecutionFromProvider(string providerName)
		{
			try
			{
				if (_providerExecutions == null || _providerExecutions.Count == 0)
				{
					return null;
				}
				ProviderExecution providerExecution = FindProviderExecution(providerName);
				if (providerExecution != null)
				{
					return new DateTime(providerExecution.ExecutionDate.Year, providerExecution.ExecutionDate.Month, providerExecution.ExecutionDate.Day);
				}
				return null;
			}
			catch (Exception e)
			{
				LOG.ErrorFormat("Unable to find the last execution date for provider {0}. Reason: {1}", providerName, e.Message);
				return null;
			}
		}

		public DateTime? LastRefreshFromProvider(string providerName)
		{
			try
			{
				if (_providerExecutions == null || _providerExecutions.Count == 0)
				{
					return null;
				}
				ProviderExecution providerExecution = FindProviderExecution(providerName);
				if (providerExecution != null)
				{
					return new DateTime(providerExecution.RefreshDate.Year, providerExecution.RefreshDate.Month, providerExecution.RefreshDate.Day);
				}
				return null;
			}
			catch (Exception e)
			{
				LOG.ErrorFormat("Unable to find the last refresh date for provider {0}. Reason: {1}", providerName, e.Message);
				return null;
			}
		}

		internal ProviderExecution FindProviderExecution(string providerOfInterest)
		{
			try
			{
				// Matches by exact, case-sensitive name; a null `providerOfInterest` throws here
				// and ends up as a null result.
				var providerExec = _providerExecutions.Find(exec => providerOfInterest.Equals(exec.Name));
				if (providerExec != null)
				{
					return providerExec;
				}
				LOG.DebugFormat("Provider {0} not present on lastExecutionTime.json", providerOfInterest);
				return null;
			}
			catch (Exception e)
			{
				LOG.ErrorFormat("Unable to find {0} provider. Reason: {1}", providerOfInterest, e.Message);
				return null;
			}
		}

		public bool ShouldExecute(string providerName, string frequency)
		{
			LOG.DebugFormat("Execute Provider {0}: {1}", providerName, frequency);
			DateTime? lastExecution = LastExecutionFromProvider(providerName);
			DateTime currentDate = _dateProvider();
			// In test mode an override date replaces the provider's clock for this decision only.
			if (TestingProperties.Instance.TestMode && TestingProperties.Instance.OverrideFilteringDay != null)
			{
				currentDate = (DateTime)TestingProperties.Instance.OverrideFilteringDay;
				LOG.Debug(string.Format("Overriding current date to {0} for provider filtering", currentDate));
			}

			// True when the provider has no recorded execution; otherwise the frequency rule
			// decides.
			bool verificationResult = VerifyElapsedTime(frequency, lastExecution, currentDate);

			if (!lastExecution.HasValue)
			{
				LOG.InfoFormat("Provider {0} (configured to {1}) was never executed. Will be executed? {2}", providerName, frequency, verificationResult);
			}
			else
			{
				LOG.InfoFormat("Provider {0} (configured to {1}) last executed on {2:yyyy-MM-dd}. Will be executed? {3}", providerName, frequency, lastExecution, verificationResult);
			}
			return verificationResult;

		}

		/// <summary>
		/// Unlike `ShouldExecute`, any unexpected exception here makes the answer true, so a
		/// refresh happens.
		/// </summary>
		public bool ShouldRefresh(string providerName, string frequency)
		{
			bool verificationResult = false;
			try
			{
				LOG.DebugFormat("Refresh Provider {0}: {1}", providerName, frequency);
				DateTime? lastExecution = LastRefreshFromProvider(providerName);
				DateTime currentDate = _dateProvider();
				if (TestingProperties.Instance.TestMode && TestingProperties.Instance.OverrideStateRefreshDay != null)
				{
					currentDate = (DateTime)TestingProperties.Instance.OverrideStateRefreshDay;
					LOG.Debug(string.Format("Overriding current date to {0} for provider state refresh", currentDate));
				}

				verificationResult = VerifyElapsedTime(frequency, lastExecution, currentDate);

				if (!lastExecution.HasValue)
				{
					LOG.InfoFormat("Provider {0} (configured to {1}) was never refreshed. Will refresh be executed? {2}",
						providerName, frequency, verificationResult);
				}
				else
				{
					LOG.InfoFormat("Provider {0} (configured to {1}) last refreshed on {2:yyyy-MM-dd}. Will refresh be executed? {3}",
						providerName, frequency, lastExecution, verificationResult);
				}
			}
			catch (Exception e)
			{
				LOG.Info("Error while checking Refresh status for '" + providerName + "' provider.Error : " + e.Message);
				verificationResult = true;
			}
			return verificationResult;
		}

		private bool VerifyElapsedTime(string frequency, DateTime? lastExec, DateTime baseDate)
		{
			try
			{
				// Checked before the frequency is parsed, so a never-run provider is due even with
				// an invalid frequency string.
				if (!lastExec.HasValue) { return true; }
				ProviderFrequency providerFrequency = new ProviderFrequency(frequency);
				// Passes the elapsed `TimeSpan` from the date-truncated last time to the base
				// date, for example 33 hours in the case described above.
				return providerFrequency.ShouldTriggerOperation(baseDate - (DateTime)lastExec);
			}
			catch (ArgumentException ae)
			{
				// An invalid frequency that `ProviderFrequency` rejects with `ArgumentException`
				// makes the provider not due, rather than failing the caller.
				LOG.DebugFormat(ae.Message);
				LOG.WarnFormat("The frequency {0} used for the provider is not valid", frequency);
				return false;
			}
			catch (Exception e)
			{
				LOG.ErrorFormat("Unable to verify elapsed time since last action. Reason: {0}", e.Message);
				return false;
			}
		}

		public void FinishedProviderRun(Provider provider)
		{
			FinishedProviderRun(provider, DateTime.Now);
		}

		/// <summary>
		/// Updates both the per-run dictionary entry and the history entry, which are separate
		/// objects. A repeated name overwrites the existing date in each, and the dictionary throws
		/// on a null name.
		/// </summary>
		public void FinishedProviderRun(Provider provider, DateTime executedDate)
		{
			lock (_thisLock)
			{
				if (_currentlyExecutedProviders.ContainsKey(provider.Name))
				{
					_currentlyExecutedProviders[provider.Name].ExecutionDate = executedDate;
				}
				else
				{
					_currentlyExecutedProviders.Add(provider.Name, new ProviderExecution(provider.Name) { ExecutionDate = executedDate });
				}

				if (_providerExecutions == null)
				{
					_providerExecutions = new List<ProviderExecution>();
				}

				var existingProviderExecution = _providerExecutions.FirstOrDefault(pe => pe.Name == provider.Name);
				if (existingProviderExecution == null)
				{
					existingProviderExecution = new ProviderExecution(provider.Name);
					_providerExecutions.Add(existingProviderExecution);
				}
				existingProviderExecution.ExecutionDate = executedDate;
			}
		}

		/// <summary>
		/// Always stamps `DateTime.Now` and ignores `_dateProvider`, so test clocks do not affect
		/// stored refresh times.
		/// </summary>
		public void FinishedProviderRefresh(Provider provider)
		{
			lock (_thisLock)
			{
				if (_currentlyExecutedProviders.ContainsKey(provider.Name))
				{
					_currentlyExecutedProviders[provider.Name].RefreshDate = DateTime.Now;
				}
				else
				{
					_currentlyExecutedProviders.Add(provider.Name, new ProviderExecution(provider.Name) { RefreshDate = DateTime.Now });
				}

				if (_providerExecutions == null)
				{
					_providerExecutions = new List<ProviderExecution>();
				}

				var existingProviderExecution = _providerExecutions.FirstOrDefault(pe => pe.Name == provider.Name);
				if (existingProviderExecution == null)
				{
					existingProviderExecution = new ProviderExecution(provider.Name);
					_providerExecutions.Add(existingProviderExecution);
				}
				existingProviderExecution.RefreshDate = DateTime.Now;
			}
		}

		/// <summary>
		/// Nothing is written when the history is empty or serialization fails, so any existing
		/// file is left untouched.
		/// </summary>
		public void SaveExecutedProviders()
		{
			string fileContent = GetExecutedProvidersContent();
			if (!String.IsNullOrEmpty(fileContent))
			{
				Objects.FileVersioning.Instance.SetString(new FileInfo(_executionsFilePath), fileContent);
			}
		}

		internal string GetExecutedProvidersContent()
		{
			try
			{
				// Serialization runs under the lock so that concurrent `Finished*` calls cannot
				// change the list while it is being enumerated.
				lock (_thisLock)
				{
					if (_providerExecutions != null && _providerExecutions.Count > 0)
					{
						return JsonConvert.SerializeObject(_providerExecutions);
					}
					return string.Empty;
				}
			}
			catch (Exception ex)
			{
				LOG.Error("Unable to serialize executed providers content. Reason: " + ex.Message);
				return string.Empty;
			}
		}
	}
}
