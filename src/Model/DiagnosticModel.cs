/*
 * Diagnostic settings for one source, filled from JSON: threshold, sleep time, refresh hours, an
 * enable flag, a log size limit and a provider list. All setters are private, so Json.NET sets the
 * values through the JsonProperty attributes and this constructor.
 */
using Newtonsoft.Json;
using log4net;
using System;
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    public class DiagnosticModel
    {
        static readonly ILog LOG = LogManager.GetLogger(typeof(DiagnosticModel));

        [JsonProperty("sourceName")]
        public string SourceName { get; private set; }

        [JsonProperty("maxThreshold")]
        public int MaxThreshhold { get; private set; }

        [JsonProperty("sleepInMillisec")]
        public int SleepInMillisec { get; private set; }

        [JsonProperty("refreshHr")]
        public int RefreshHr { get; private set; }

        [JsonProperty("enable")]
        public bool Enable { get; private set; }

        [JsonProperty("maxlogFileSizeInMB")]
        public int MaxLogFileSizeInMB { get; private set; }

        [JsonProperty("tmProviders")]
        public List<string> TMProviders { get; private set; }

        /// <summary>
        /// MaxLogFileSizeInMB and TMProviders are not constructor parameters. They stay at their
        /// type defaults unless deserialization sets them.
        /// </summary>
        public DiagnosticModel(string sourceName, int maxThreshhold, int sleepInMillisec, int refreshHr, bool enable)
        {
            SourceName = sourceName;
            MaxThreshhold = maxThreshhold;
            SleepInMillisec = sleepInMillisec;
            RefreshHr = refreshHr;
            Enable = enable;
        }

        /// <summary>
        /// data must turn into JSON text through Convert.ToString, as a string or a JToken does.
        /// </summary>
        public static DiagnosticModel FetchDiagInfo(object data)
        {

            return JsonConvert.DeserializeObject<DiagnosticModel>(Convert.ToString(data));
        }
    }
}
