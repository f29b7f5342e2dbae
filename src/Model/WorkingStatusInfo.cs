/*
 * One named status flag with the time it was recorded, using short JSON keys. RecordTime is the
 * construction time unless "dt" is present, in which case
 * TouchpointAnalyticsClientDateTimeConverter reads it.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    public sealed class WorkingStatusInfo
    {
        #region Public
        [JsonProperty("n")]
        public string Name { get; set; }

        [JsonProperty("ps")]
        public bool Status { get; set; }

        [JsonProperty("dt")]
        [JsonConverter(typeof(TouchpointAnalyticsClientDateTimeConverter))]
        public DateTime RecordTime { get; set; } = DateTime.Now;
        #endregion
    }
}
