/*
 * Writes Windows event log entries filtered by per-source JSON settings from the TA configuration,
 * provided "eventLogging.enable" was true when the type was first used. A wrapper made for a type
 * reads "nonproviders.<namespace>" and shares the result through a static cache. A wrapper made
 * for a provider reads "providers.<name>", adds that provider to its allow list and publishes the
 * config by provider name, so derived classes can log through the protected methods. Every log
 * call passes through LogEvent, which requires a config with a channel and then checks the source
 * name, the severity and the event code.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper
{
    public class EventLoggingWrapper : ProviderLogInfoUtils, IEventLog, IDisposable
    {
        #region members
        private static readonly TaConfigurationFile _taConfiguration;
        private static readonly ILog LOG = LogManager.GetLogger(typeof(EventLoggingWrapper));
        /// <summary>
        /// Read once in the static constructor. When false, constructors return early with no
        /// config, so nothing is written.
        /// </summary>
        private static readonly bool _enableEventLogging;
        /// <summary>
        /// Set on the wrapper made for a provider, so its own config is read as a provider config.
        /// </summary>
        private bool _isProviderWrapper = false;
        /// <summary>
        /// Non-provider configs by token, shared by all wrappers for the same namespace. A null
        /// value records a token whose config had no channel or failed to parse, so it is not
        /// parsed again.
        /// </summary>
        private static readonly Dictionary<string, AbstractLogConfig> _dicNonProviderConfig = new Dictionary<string, AbstractLogConfig>();
        /// <summary>
        /// Provider configs by provider name, kept from the provider's wrapper until that wrapper is
        /// disposed, for the provider's own protected log methods.
        /// </summary>
        private static readonly Dictionary<string, AbstractLogConfig> _dicProviderConfig = new Dictionary<string, AbstractLogConfig>();
        private static readonly object _objlock = new object();
        #endregion

        #region properties
        protected AbstractLogConfig ProviderEventConfig
        {
            get
            {
                lock (_objlock)
                {
                    // Returns the config a provider wrapper published under this object's Name. It
                    // is null when no such wrapper was made, when its config had no channel, or
                    // after it was disposed.
                    return _dicProviderConfig.TryGetValue($"providers.{Name}", out AbstractLogConfig config) ? config : null;
                }
            }
        }

        public override Type DataClassType { get; }

        public override string Name { get; }
        public string SourceName { get; private set; }
        public AbstractLogConfig EventLogConfig { get; private set; }
        #endregion

        #region ctor
        static EventLoggingWrapper()
        {
            _taConfiguration = TaConfigurationFile.Instance;
            _enableEventLogging = TaConfigurationFile.Instance.ReadBool("eventLogging.enable") ?? false;
        }

        /// <summary>
        /// Leaves every config unset. Derived classes built this way log through the protected
        /// methods, so they depend on a provider wrapper having published ProviderEventConfig.
        /// </summary>
        protected EventLoggingWrapper()
        {
        }

        public EventLoggingWrapper(Type type)
        {
            if (!_enableEventLogging)
            {
                LOG.Debug($"Event logging is disable for '{type?.Name}'.");
                return;
            }

            AbstractLogConfig eventLogConfig = null;
            // Example: a type in namespace A.B reads the token "nonproviders.A.B".
            GetEventLogConfig($"nonproviders.{type.Namespace}", ref eventLogConfig);
            EventLogConfig = eventLogConfig;

            SourceName = type.Name;
        }

        public EventLoggingWrapper(Provider provider)
        {
            if (!_enableEventLogging)
            {
                LOG.Debug($"Event logging is disable for '{provider?.Name}'.");
                return;
            }

            _isProviderWrapper = true;
            AbstractLogConfig eventLogConfig = null;
            GetEventLogConfig($"providers.{provider.Name}", ref eventLogConfig);
            EventLogConfig = eventLogConfig;
            SourceName = provider.Name;
            lock (_objlock)
            {
                // Stored even when null, and it replaces any earlier entry for the same provider;
                // Dispose removes it only while it is still this wrapper's object.
                _dicProviderConfig[$"providers.{provider.Name}"] = eventLogConfig;
            }
        }

        #endregion

        #region Methods
        /// <summary>
        /// All six log methods pass Information as the entry type; the real severity travels
        /// separately as eventLevel, which the severity filter checks.
        /// </summary>
        void IEventLog.LogWindowsEventError(string message, WindowsEventCodes code)
        {
            LogEvent(message, EventLogEntryType.Information, code, EventLogEntryType.Error, SourceName, EventLogConfig);
        }

        void IEventLog.LogWindowsEventInformation(string message, WindowsEventCodes code)
        {
            LogEvent(message, EventLogEntryType.Information, code, EventLogEntryType.Information, SourceName, EventLogConfig);
        }

        void IEventLog.LogWindowsEventWarning(string message, WindowsEventCodes code)
        {
            LogEvent(message, EventLogEntryType.Information, code, EventLogEntryType.Warning, SourceName, EventLogConfig);
        }

        /// <summary>
        /// Unlike the interface methods, these use the derived class's Name and the provider config
        /// published under it, not this instance's own settings.
        /// </summary>
        protected void LogWindowsEventError(string message, WindowsEventCodes code)
        {
            LogEvent(message, EventLogEntryType.Information, code, EventLogEntryType.Error, Name, ProviderEventConfig);
        }

        protected void LogWindowsEventInformation(string message, WindowsEventCodes code)
        {
            LogEvent(message, EventLogEntryType.Information, code, EventLogEntryType.Information, Name, ProviderEventConfig);
        }

        protected void LogWindowsEventWarning(string message, WindowsEventCodes code)
        {
            LogEvent(message, EventLogEntryType.Information, code, EventLogEntryType.Warning, Name, ProviderEventConfig);
        }

        private void LogEvent(string message, EventLogEntryType entryType, WindowsEventCodes code, EventLogEntryType eventLevel, string sourceName, AbstractLogConfig eventLogConfig)
        {
            try
            {
                if (_isProviderWrapper && eventLogConfig == null)
                {
                    // A provider wrapper given no config falls back to the one published for its
                    // Name.
                    eventLogConfig = ProviderEventConfig;
                }

                if (eventLogConfig == null)
                {
                    return;
                }

                // WhitelistedType compares Name against the lists, so it is set to the source for
                // this call. For a non-provider config this object is the cached instance shared
                // with other wrappers.
                eventLogConfig.Name = sourceName;

                var eventChannel = GetEventChannel(eventLogConfig);
                if (string.IsNullOrEmpty(eventChannel))
                {
                    // it's not possible to log in event log without channel name.
                    return;
                }

                // All three filters must pass. Any exception, such as one from a config without
                // Allow or Deny lists, is logged as a warning and nothing is written.
                if (WhitelistedType(eventLogConfig)
                    && WhiteListedEventSeverity(eventLevel, eventLogConfig)
                    && IsEventCodeValid(eventLogConfig.EWindowsCode, (int)code))
                {
                    EventLogUtils.WriteEntryInEvents(message, entryType, code, eventLogConfig.Name, eventLevel, eventChannel);
                }
            }
            catch (Exception ex)
            {
                LOG.Warn(ex);
            }
        }

        private bool WhitelistedType(AbstractLogConfig eventLogConfig)
        {
            if (eventLogConfig != null)
            {
                // check if all source are whitelisted or specified source name is whitelisted
                if (eventLogConfig.Allow.Contains("*") && !eventLogConfig.Deny.Contains(eventLogConfig.Name))
                {
                    return true;
                }
                else if (eventLogConfig.Allow.Contains(eventLogConfig.Name) && !eventLogConfig.Deny.Contains(eventLogConfig.Name))
                {
                    return true;
                }
            }
            return false;
        }

        private bool WhiteListedEventSeverity(EventLogEntryType severityLevel, AbstractLogConfig eventLogConfig)
        {
            if (eventLogConfig != null)
            {
                // Levels are compared as numeric EventLogEntryType values, so ESeverityLevel [1,
                // 2] admits Error and Warning but not Information (4).
                if (eventLogConfig.ESeverityLevel != null && eventLogConfig.ESeverityLevel.IndexOf((int)severityLevel) > -1)
                    return true;
            }

            return false;
        }

        private bool IsEventCodeValid(List<int> eventCodes, int eventCode)
        {
            try
            {
                // ElementAtOrDefault returns 0 for a missing index, so these reads do not throw on
                // an empty list; the count check then returns false. A null list throws, and the
                // catch returns false.
                var firstEventLogId = eventCodes.ElementAtOrDefault(0);
                var lastEventLogId = eventCodes.ElementAtOrDefault(eventCodes.Count - 1);

                if (eventCodes.Count == 0) return false;

                // A list that starts at 0 and ends at Int32.MaxValue admits every code, whatever
                // lies between. Otherwise the code must be listed exactly: for example, [0,
                // 2147483647] accepts 1000, while [100, 200] rejects 150.
                if (firstEventLogId == 0 && lastEventLogId == Int32.MaxValue)
                    return true;
                else if (eventCodes.FindIndex(item => item == eventCode) > -1)
                    return true;
            }
            catch (Exception ex)
            {
                LOG.Debug(ex);
            }
            return false;
        }

        private void GetEventLogConfig(string token, ref AbstractLogConfig eventLogConfig)
        {
            try
            {
                // Locked because the static cache is shared across threads.
                System.Threading.Monitor.Enter(_objlock);

                // Both callers pass null, so the read always happens here; a non-null reference
                // would be left unchanged.
                if (eventLogConfig == null)
                {
                    // Convert.ToString turns a null entry into an empty string, so an unconfigured
                    // token leaves the config null and is not cached.
                    var value = Convert.ToString(_taConfiguration.ReadObject(token)) ?? string.Empty;

                    if (!string.IsNullOrEmpty(value))
                    {
                        if (!_isProviderWrapper)
                        {
                            if (_dicNonProviderConfig.ContainsKey(token))
                            {
                                eventLogConfig = _dicNonProviderConfig[token];
                            }
                            else
                            {
                                eventLogConfig = DeserializeLogInfo<NonProviderLogConfig>(value);

                                if (eventLogConfig != null && !string.IsNullOrEmpty(eventLogConfig.EChannel))
                                {
                                    _dicNonProviderConfig.Add(token, eventLogConfig);
                                }
                                else
                                {
                                    _dicNonProviderConfig.Add(token, null);
                                }
                            }
                        }
                        else
                        {
                            // Provider configs are parsed afresh for every provider wrapper, so
                            // each wrapper gets its own object whose Allow list can be changed
                            // below.
                            eventLogConfig = DeserializeLogInfo<ProviderLogConfig>(value);

                            if (eventLogConfig != null)
                            {
                                var tag = token.Replace("providers.", "").Trim();
                                // to allow spacific provider event if it is not present already
                                if (!eventLogConfig.Allow.Contains("*") && !eventLogConfig.Deny.Contains(tag))
                                {
                                    eventLogConfig.Allow.Add(token.Replace("providers.", ""));
                                }
                            }
                        }

                        // A config without a channel cannot be written to the event log, so it is
                        // dropped here; a cached non-provider entry with no channel is already
                        // null.
                        if (string.IsNullOrEmpty(eventLogConfig?.EChannel))
                        {
                            eventLogConfig = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Debug(ex);
            }
            finally
            {
                System.Threading.Monitor.Exit(_objlock);
            }

        }

        private T DeserializeLogInfo<T>(string value)
        {
            try
            {
                // Parse failures are logged at debug level and return default(T), which is null
                // for these config classes.
                return JsonConvert.DeserializeObject<T>(value);
            }
            catch (Exception ex)
            {
                LOG.Debug(ex);
            }

            return default(T);
        }

        private string GetEventChannel(AbstractLogConfig eventConfig)
        {
            if (eventConfig != null && !string.IsNullOrEmpty(eventConfig.EChannel))
            {
                return eventConfig.EChannel;
            }

            return string.Empty;
        }

        public void Dispose()
        {
            // Only this wrapper and its provider lose their config; other wrappers keep theirs,
            // a later wrapper for the same provider included.
            if (_isProviderWrapper)
            {
                lock (_objlock)
                {
                    if (_dicProviderConfig.TryGetValue($"providers.{SourceName}", out AbstractLogConfig config) && config == EventLogConfig)
                    {
                        _dicProviderConfig.Remove($"providers.{SourceName}");
                    }
                }
                // Clearing the config stops this wrapper's own log calls. Resetting the flag below
                // stops LogEvent from falling back to the published config.
                EventLogConfig = null;
            }
            _isProviderWrapper = false;
        }
        #endregion
    }
}
