using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Result of DataClassUtils.CombineEntries: what goes to the state file and what is collected.
    /// </summary>
    public class MergedLists<T>
    {
        public List<T> ToWrite { get; } = new List<T>();

        public List<T> ToReturn { get; } = new List<T>();
    }
}
