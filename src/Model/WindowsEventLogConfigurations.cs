/*
 * Filters for reading one Windows event log channel. The abstract base declares the name, channel,
 * severity levels, event codes, allow list and deny list. NonProviderLogConfig binds these to
 * one-letter JSON keys, uses a custom list converter for each list, and gives defaults for keys
 * that are absent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    public abstract class AbstractLogConfig
    {
        public abstract string Name { get; internal set; }

        public abstract string EChannel { get; internal set; }

        public abstract List<Int32> ESeverityLevel { get; internal set; }

        public abstract List<Int32> EWindowsCode { get; internal set; }

        public abstract List<String> Allow { get; internal set; }

        public abstract List<String> Deny { get; internal set; }
    }

    internal class NonProviderLogConfig : AbstractLogConfig
    {
        /// <summary>
        /// No key name is given, so this binds to the JSON key "Name".
        /// </summary>
        [JsonProperty]
        public override string Name { get; internal set; }

        [JsonProperty("c")]
        public override string EChannel { get; internal set; }

        /// <summary>
        /// GetHashCode on an enum value returns its underlying integer, so the default severity
        /// list holds the number for Error.
        /// </summary>
        [JsonProperty("s")]
        [JsonConverter(typeof(WinEventConfigJsonConverter<Int32>))]
        public override List<Int32> ESeverityLevel { get; internal set; } = new List<Int32>() { EventLogEntryType.Error.GetHashCode() };

        [JsonProperty("e")]
        [JsonConverter(typeof(WinEventConfigJsonConverter<Int32>))]
        public override List<Int32> EWindowsCode { get; internal set; } = new List<Int32>() { 0, Int32.MaxValue };

        /// <summary>
        /// Allow defaults to the single entry "*" and Deny to an empty list, and a config without
        /// "a" or "d" keeps these.
        /// </summary>
        [JsonProperty("a")]
        [JsonConverter(typeof(WinEventConfigJsonConverter<String>))]
        public override List<String> Allow { get; internal set; } = new List<String>() { "*" };

        [JsonProperty("d")]
        [JsonConverter(typeof(WinEventConfigJsonConverter<String>))]
        public override List<String> Deny { get; internal set; } = new List<String>() { };
    }
}
