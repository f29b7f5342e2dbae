/*
 * CPU throttling settings read from JSON. The setters are private, but their JsonProperty
 * attributes let Json.NET fill them. FetchThrottleInfo always returns an object: on missing or bad
 * input it falls back to a model with false and zeros.
 */
using System;
using log4net;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    public class ThrottleModel
    {
        [JsonProperty("enable")]
        public bool Enable { get; private set; }

        [JsonProperty("retryCount")]
        public int RetryCount { get; private set; }

        [JsonProperty("maxCpuThresholdPer")]
        public int MaxCPUThresholdPer { get; private set; }

        [JsonProperty("delayInSec")]
        public int DelayInSec { get; private set; }

        /// <summary>
        /// Monitoring Service delay retry attempt
        /// </summary>
        [JsonProperty("rescheduleCoreAttempt")]
        public int RescheduleCoreAttempt { get; private set; }

        /// <summary>
        /// Monitoring Service delay retry attempt after all retries throttling
        /// </summary>
        [JsonProperty("rescheduleCoreTimeInMin")]
        public int RescheduleCoreTimeInMin { get; private set; }

        /// <summary>
        /// Parse failures are logged at info level, not error.
        /// </summary>
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ThrottleModel));

        /// <summary>
        /// Load Default Value
        /// </summary>
        private ThrottleModel()
        {
        }

        /// <summary>
        /// Parameters map to properties in order. delayAttemptInService sets RescheduleCoreAttempt
        /// and rescheduleCycleTimeInMin sets RescheduleCoreTimeInMin.
        /// </summary>
        public ThrottleModel(bool enable, int retryCount, int maxCpuThresholdPer, int delayInSec, int delayAttemptInService, int rescheduleCycleTimeInMin)
        {
            Enable = enable;
            RetryCount = retryCount;
            MaxCPUThresholdPer = maxCpuThresholdPer;
            DelayInSec = delayInSec;
            RescheduleCoreAttempt = delayAttemptInService;
            RescheduleCoreTimeInMin = rescheduleCycleTimeInMin;
        }

        public static ThrottleModel FetchThrottleInfo(object data)
        {
            ThrottleModel throttle = null;
            try
            {
                // Any object is accepted and turned into a string first. Null or empty goes
                // straight to the fallback.
                if (!string.IsNullOrEmpty(Convert.ToString(data)))
                {
                    // For example, {"enable":true,"retryCount":3} gives Enable true and RetryCount
                    // 3, with the other values 0. JSON text "null" returns null and also falls
                    // back.
                    throttle = JsonConvert.DeserializeObject<ThrottleModel>(Convert.ToString(data));
                }
            }
            catch (Exception ex)
            {
                LOG.Info($"Error while DeserializeObject for '{data}'.Error : {ex}");
            }

            return throttle ?? (new ThrottleModel());
        }

        /// <summary>
        /// Returns the same all-default model as the fallback in FetchThrottleInfo.
        /// </summary>
        public static ThrottleModel FetchThrottleDefaultInfo()
        {
            return new ThrottleModel();
        }
    }
}
