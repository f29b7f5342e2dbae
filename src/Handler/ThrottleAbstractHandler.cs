using System;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    /// <summary>
    /// Base of the throttle handlers: ThrottleModel is read from the configuration object at the
    /// given key, and the base rule counts the machine busy only while the CPU stays above the
    /// threshold through every retry.
    /// </summary>
    public abstract class ThrottleAbstractHandler
    {
        protected abstract ILog LOG { get; }

        protected abstract string CallerExeName { get; }

        public abstract string ProviderName { get; set; }

        public ThrottleModel ThrottleModel { get; }

        /// <summary>
        /// LOG is called here in the base constructor, before the derived constructor body runs, so
        /// it must not depend on state that body sets.
        /// </summary>
        protected ThrottleAbstractHandler(string configKey)
        {
            object throttleConfig = null;
            try
            {
                throttleConfig = TaConfigurationFile.Instance.ReadObject(configKey);
            }
            catch (Exception ex)
            {
                LOG.Info($"Throttle configuration '{configKey}' not read, using the defaults.Error : {ex.Message}");
            }
            // A failed read still reaches here with throttleConfig null.
            ThrottleModel = ThrottleModel.FetchThrottleInfo(throttleConfig);
        }

        public abstract double ReadCPUUsage();

        /// <summary>
        /// Reads the CPU usage, then again after each delay of DelayInSec, RetryCount times; true
        /// only when every reading is above the threshold.
        /// </summary>
        public virtual bool CheckThrottleRequired()
        {
            // RetryCount 2, DelayInSec 5: up to three readings and two 5 s sleeps; the first
            // reading at or below the threshold returns false at once. RetryCount 0 or less: one
            // reading.
            for (int attempt = 0; ; attempt++)
            {
                // A reading equal to the threshold counts as not busy.
                if (ReadCPUUsage() <= ThrottleModel.MaxCPUThresholdPer)
                {
                    return false;
                }
                if (attempt >= ThrottleModel.RetryCount)
                {
                    return true;
                }
                // Blocks the calling thread for the whole delay.
                Thread.Sleep(TimeSpan.FromSeconds(ThrottleModel.DelayInSec));
            }
        }

        /// <summary>
        /// A CPU percentage kept within 0 to 100, rounded to two decimals; NaN reads as 0.
        /// </summary>
        protected double ConvertToValidCpuValue(double cpuValue)
        {
            if (double.IsNaN(cpuValue))
            {
                return 0;
            }
            // 123.456 gives 100, -3 gives 0, 42.3456 gives 42.35.
            return Math.Round(Math.Max(0, Math.Min(100, cpuValue)), 2);
        }
    }
}
