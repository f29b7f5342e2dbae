/*
 * Holds a provider name with its last execution and refresh times, as stored in
 * `LastExecutionUtils` history.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
	public class ProviderExecution
	{
		public ProviderExecution(string name)
		{
			Name = name;
		}

		public string Name { get; set; }

		public DateTime ExecutionDate { get; set; }

		public DateTime RefreshDate { get; set; }
	}
}
