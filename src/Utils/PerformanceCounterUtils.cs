using log4net;
using System;
using System.Diagnostics;
using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Counter creation is serialised through one lock, and the counter registry is repaired when
    /// construction fails.
    /// </summary>
    public class PerformanceCounterUtils
    {
        static readonly ILog LOG = LogManager.GetLogger(typeof(PerformanceCounterUtils));
        static object objLock = new object();

        /// <summary>
        /// This Function is used to avoid exceptions when we create the NEW performance-Counter-Instance and recover the Perf-Counter Service.
        /// Following is the exception we get when two different threads try to access the constructor new PerformanceCounter("Process","% Processor Time","instance name").
        /// Exception is: "System.InvalidOperationException: Cannot load Counter Name data because an invalid index '' was read from the registry."
        /// </summary>
        public static PerformanceCounter CreatePrefCounterInstance(string categoryName, string counterName, string instanceName)
        {
            PerformanceCounter performanceCounter = null;
            try
            {
                // The lock also covers the repair and the retry, so only one thread rebuilds
                // counters at a time. The finally block always releases it.
                Monitor.Enter(objLock);
                performanceCounter = new PerformanceCounter(categoryName, counterName, instanceName);
            }
            catch (Exception ex)
            {
                LOG.Error(string.Format("Exception while Creating PerformanceCounter instance for [{0}].\nException : {1}", instanceName, ex));
                // Repair happens only for this message text, and the comparison lowercases the
                // message first. Other failures return null straight away.
                if (ex.Message.ToLower().Contains("cannot load counter name"))
                {
                    LOG.Warn("Recovering Performance-Counter");
                    // RunProcessSliently takes its own lock while objLock is held, so the lock
                    // order is always objLock first, then lockObj.
                    ProcessUtils.RunProcessSliently(ProcessUtils.RecoverPerfCounterCommand());
                    try { performanceCounter = new PerformanceCounter(categoryName, counterName, instanceName); }
                    catch (Exception) { }
                }
            }
            finally
            {
                Monitor.Exit(objLock);
            }
            // This returns null when both attempts fail, so callers must check for it.
            return performanceCounter;
        }

        public static PerformanceCounter CreatePrefCounterInstance(string categoryName, string counterName, string instanceName, bool readOnly)
        {
            PerformanceCounter performanceCounter = null;
            try
            {
                Monitor.Enter(objLock);
                performanceCounter = new PerformanceCounter(categoryName, counterName, instanceName, readOnly);
            }
            catch (Exception ex)
            {
                LOG.Error(string.Format("Exception while Creating PerformanceCounter instance for [{0}].\nException : {1}", instanceName, ex));
                // Unlike the three-argument overload, any exception triggers the repair and a
                // single retry.
                ProcessUtils.RunProcessSliently(ProcessUtils.RecoverPerfCounterCommand());
                try { performanceCounter = new PerformanceCounter(categoryName, counterName, instanceName, readOnly); }
                catch (Exception) { }
            }
            finally
            {
                Monitor.Exit(objLock);
            }
            return performanceCounter;
        }
    }
}
