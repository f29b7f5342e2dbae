using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Xml;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// Provides a single way to read the results of a query. It's meant to hide the differences between a CIM (WMI) query, a Windows event log query and a list of dictionaries.
    /// </summary>
    public class ProviderDataQuery
    {
        private IPropertyEnumerable _propertyEnumerable;
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ProviderDataQuery));
        /// <summary>
        /// Parses a WMI query.
        /// </summary>
        /// <param name="query">WQL query</param>
        public ProviderDataQuery(string query)
            : this(query, "root\\cimv2")
        {
        }

        /// <summary>
        /// Parses a WMI query.
        /// </summary>
        /// <param name="query">WQL query</param>
        /// <param name="scope">WMI scope</param>
        public ProviderDataQuery(string query, string scope)
        {
            this._propertyEnumerable = new ManagementProperties(query, scope);
        }

        public ProviderDataQuery(EventFilterOption filterOption)
            : this(filterOption, ProviderDataQueryType.Default)
        {
        }
        public ProviderDataQuery(EventFilterOption filterOption, ProviderDataQueryType eventLogType)
        {
            // The filter is wrapped into the System element predicate, for example "EventID=100"
            // becomes "Event/System[EventID=100]". It must therefore be a valid XPath predicate
            // over System fields.
            string targetXPath = "Event/System[" + filterOption.Filter + "]";
            LOG.Info(" channel: " + filterOption.ChannelName + " targetXPath: " + targetXPath);
            // Any other query type leaves the source null, and every later call throws
            // NullReferenceException.
            if (eventLogType == ProviderDataQueryType.Default)
            {
                _propertyEnumerable = new WindowsEventsLog(filterOption.ChannelName, targetXPath);
            }
            else if (eventLogType == ProviderDataQueryType.WindowsDefender)
            {
                _propertyEnumerable = new WindowsDefenderEventsLog(filterOption.ChannelName, targetXPath);
            }
        }
        public ProviderDataQuery(List<Dictionary<string, object>> dictionaryList)
        {
            this._propertyEnumerable = new NativeDictionary(dictionaryList);
        }

        #region Supported Abstract methods
        /// <summary>
        /// Proceeds to the next result
        /// </summary>
        /// <returns>False if no result left</returns>
        public bool MoveNext()
        {
            return _propertyEnumerable.MoveNext();
        }

        /// <summary>
        /// LoadNext reads the same source as MoveNext. For event logs it produces the performance
        /// field set, for WMI and dictionaries it behaves the same as MoveNext, and for Defender
        /// events it throws.
        /// </summary>
        public bool LoadNext()
        {
            return _propertyEnumerable.LoadNext();
        }

        /// <summary>
        /// Reads a string type value
        /// </summary>
        /// <param name="propertyName">Property name to read from</param>
        /// <remarks>Can return a null value</remarks>
        /// <returns>Property value</returns>
        public string ReadString(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                return null;
            }
            // Whitespace is trimmed, so a value of only spaces comes back as an empty string, not
            // null.
            return value.ToString().Trim();
        }

        /// <summary>
        /// Reads an ushort type value.
        /// </summary>
        /// <param name="propertyName">Property name to read from</param>
        /// <exception cref="FormatException">See remarks</exception>
        /// <remarks>Throws FormatException if the value is not numeric</remarks>
        /// <returns>Property value</returns>
        public ushort ReadUshort(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                return 0;
            }
            // A null value returns 0, so a missing value cannot be told apart from a real zero. A
            // non-numeric value throws FormatException, an out-of-range value throws
            // OverflowException, and an empty or blank value throws FormatException.
            return Convert.ToUInt16(value.ToString().Trim());
        }

        /// <summary>
        /// Reads an int type value.
        /// </summary>
        /// <param name="propertyName">Property name to read from</param>
        /// <exception cref="FormatException">See remarks</exception>
        /// <remarks>Throws FormatException if the value is not numeric</remarks>
        /// <returns>Property value</returns>
        public int ReadInt(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                return 0;
            }
            return Convert.ToInt32(value.ToString().Trim());
        }

        /// <summary>
        /// Reads an uint type value.
        /// </summary>
        /// <param name="propertyName">Property name to read from</param>
        /// <exception cref="FormatException">See remarks</exception>
        /// <remarks>Throws FormatException if the value is not numeric</remarks>
        /// <returns>Property value</returns>
        public uint ReadUint(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                return 0;
            }
            return Convert.ToUInt32(value.ToString().Trim());
        }

        /// <summary>
        /// Reads a long type value
        /// </summary>
        /// <param name="propertyName">Property name to read from</param>
        /// <exception cref="FormatException">See remarks</exception>
        /// <remarks>Throws FormatException if the value is not numeric</remarks>
        /// <returns>Property value</returns>
        public long ReadLong(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                return 0;
            }
            return Convert.ToInt64(value.ToString().Trim());
        }


        /// <summary>
        /// Reads a bool type value
        /// </summary>
        /// <param name="propertyName">Property name to read from</param>
        /// <exception cref="FormatException">See remarks</exception>
        /// <remarks>Throws FormatException if the value cannot be converted</remarks>
        /// <returns>Property value</returns>
        public bool ReadBool(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                return false;
            }
            // Only "True" or "False" are accepted, in any case. Text such as "1" or "yes" throws
            // FormatException.
            return Convert.ToBoolean(value.ToString().Trim());
        }

        /// <summary>
        /// Reads a ulong type value.
        /// </summary>
        /// <param name="propertyName">Property name to read from</param>
        /// <exception cref="FormatException">See remarks</exception>
        /// <remarks>Throws FormatException if the value is not numeric</remarks>
        /// <returns>Property value</returns>
        public ulong ReadUlong(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                return 0;
            }
            return Convert.ToUInt64(value.ToString().Trim());
        }

        /// <summary>
        /// Reads a double type value.
        /// </summary>
        /// <param name="propertyName">Property name to read from</param>
        /// <exception cref="FormatException">See remarks</exception>
        /// <remarks>Throws FormatException if the value is not numeric</remarks>
        /// <returns>Property value</returns>
        public double ReadDouble(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                return 0;
            }
            // The parse uses the current culture, so the decimal separator follows the machine's
            // locale. For example "1,5" reads as 1.5 under a comma locale.
            return Convert.ToDouble(value.ToString().Trim());
        }

        public float ReadFloat(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                return 0;
            }
            return Convert.ToSingle(value.ToString().Trim());
        }


        /// <summary>
        /// Reads a DateTime type value.
        /// </summary>
        /// <param name="propertyName">Property name to read from</param>
        /// <remarks>Will set DateTime.MinValue if the value is null</remarks>
        /// <returns>Property value</returns>
        public DateTime ReadDateTime(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                return DateTime.MinValue;
            }

            // Untrimmed text is parsed with the current culture, so the same string can parse
            // differently or fail on machines with other date formats. A DateTime stored by an
            // event source round-trips through its current-culture text.
            return Convert.ToDateTime(value.ToString(), System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Reads a string type value. Can return a null value.
        /// </summary>
        /// <param name="propertyName">Property name to read from</param>
        /// <returns>Property value</returns>
        /// <remarks>Will set null to the obtained value if value is null</remarks>
        public string ReadNullableString(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                return null;
            }
            return value.ToString().Trim();
        }

        /// <summary>
        /// Reads an int type value. Can return a null value.
        /// </summary>
        /// <param name="propertyName">Property name to read from</param>
        /// <remarks>Returns null if the value is not numeric</remarks>
        /// <returns>Property value</returns>
        /// <remarks>Will set null to the obtained value if value is null</remarks>
        public int? ReadNullableInt(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                return null;
            }
            string valueString = value.ToString().Trim();
            try
            {
                // Any conversion failure, including overflow and blank text, returns null instead
                // of throwing.
                return Convert.ToInt32(valueString);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a bool type value. Can return a null value.
        /// </summary>
        /// <param name="propertyName">Property name to read from</param>
        /// <remarks>Returns null if the value cannot be converted</remarks>
        /// <returns>Property value</returns>
        /// <remarks>Will set null to the obtained value if value is null</remarks>
        public bool? ReadNullableBool(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                return null;
            }
            string valueString = value.ToString().Trim();
            try
            {
                return Convert.ToBoolean(valueString);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Reads an uint type value. Can return a null value.
        /// </summary>
        /// <param name="propertyName">Property name to read from</param>
        /// <remarks>Returns null if the value is not numeric</remarks>
        /// <returns>Property value</returns>
        /// <remarks>Will set null to the obtained value if value is null</remarks>
        public uint? ReadNullableUint(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                return null;
            }
            string valueString = value.ToString().Trim();
            try
            {
                return Convert.ToUInt32(valueString);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a long type value. Can return a null value.
        /// </summary>
        /// <param name="propertyName">Property name to read from</param>
        /// <remarks>Returns null if the value is not numeric</remarks>
        /// <returns>Property value</returns>
        /// <remarks>Will set null to the obtained value if value is null</remarks>
        public long? ReadNullableLong(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                return null;
            }
            string valueString = value.ToString().Trim();
            try
            {
                return Convert.ToInt64(valueString);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads an ulong type value. Can return a null value.
        /// </summary>
        /// <param name="propertyName">Property name to read from</param>
        /// <remarks>Returns null if the value is not numeric</remarks>
        /// <returns>Property value</returns>
        /// <remarks>Will set null to the obtained value if value is null</remarks>
        public ulong? ReadNullableUlong(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                return null;
            }
            string valueString = value.ToString().Trim();
            try
            {
                return Convert.ToUInt64(valueString);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a double type value. Can return a null value.
        /// </summary>
        /// <param name="propertyName">Property name to read from</param>
        /// <remarks>Returns null if the value is not numeric</remarks>
        /// <returns>Property value</returns>
        /// <remarks>Will set null to the obtained value if value is null</remarks>
        public double? ReadNullableDouble(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                return null;
            }
            string valueString = value.ToString().Trim();
            try
            {
                return Convert.ToDouble(valueString);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a System.DateTime type value. Can return a null value.
        /// </summary>
        /// <param name="propertyName">Property name to read from</param>
        /// <returns>Property value</returns>
        /// <remarks>Will set null to the obtained value if value is null</remarks>
        /// <remarks>Returns null if the value cannot be converted</remarks>
        public DateTime? ReadNullableDateTime(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                return null;
            }
            string valueString = value.ToString().Trim();
            try
            {
                // Unlike ReadDateTime, this parses trimmed text and turns any failure into null.
                return Convert.ToDateTime(valueString);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a System.DateTime type management value.
        /// </summary>
        /// <param name="propertyName">Property name to read from</param>
        /// <returns>Property value</returns>
        /// <remarks>Will return a default DateTime if value is null</remarks>
        /// <remarks>throws FormatException if the value cannot be converted</remarks>
        public DateTime ReadManagementDateTime(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                // A null value gives default(DateTime), which is the same value as
                // DateTime.MinValue.
                return new DateTime();
            }
            // The value must be in the CIM DMTF datetime form. The converted local time is then
            // returned as UTC.
            return ManagementDateTimeConverter.ToDateTime(value.ToString().Trim()).ToUniversalTime();
        }

        /// <summary>
        /// Reads an array of ushort values.
        /// </summary>
        /// <param name="propertyName">Property name to read from</param>
        /// <returns>Property value</returns>
        public ushort[] ReadUshortArray(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                return null;
            }
            // This is a direct cast with no conversion, so any value that is not exactly a ushort
            // array throws InvalidCastException.
            return (ushort[])value;
        }

        /// <summary>
        /// Reads an array of string value.
        /// </summary>
        /// <param name="propertyName">Property name to read from</param>
        /// <returns>Property value</returns>
        /// <remarks>Will return null if value is null</remarks>
        public string[] ReadStringArray(string propertyName)
        {
            object value = this._propertyEnumerable[propertyName];
            if (value == null)
            {
                return null;
            }
            // The cast fails for a single string or for arrays of other element types.
            return (string[])value;
        }

        /// <summary>
        /// Invokes a querytable method
        /// </summary>
        /// <param name="methodName">Method name to invoke</param>
        /// <param name="argList">List of argument when invoking</param>
        /// <returns>Invoke result</returns>
        /// <remarks>Only supported in WMI queries</remarks>
        public object InvokeMethod(string methodName, string[] argList)
        {
            return this._propertyEnumerable.InvokeMethod(methodName, argList);
        }

        /// <summary>
        /// Invokes a querytable method
        /// </summary>
        /// <param name="methodName">Method name to invoke</param>
        /// <param name="argList">List of argument when invoking</param>
        /// <returns>Invoke result</returns>
        /// <remarks>Only supported in WMI queries</remarks>
        public object InvokeMethod(string methodName, object[] argList)
        {
            return this._propertyEnumerable.InvokeMethod(methodName, argList);
        }
        #endregion

        /// <summary>
        /// IPropertyEnumerable Implementation for ManagementObjectCollection(which is used by all our providers/namespaces other windows log)
        /// </summary>
        private class ManagementProperties : IPropertyEnumerable
        {
            /// <summary>
            /// Gets the value from WMI property.
            /// </summary>
            /// <param name="propertyName"> Property name to read from</param>
            /// <returns>This providers' value from property Name</returns>
            public object this[string propertyName]
            {
                get
                {
                    return this._baseObject[propertyName];
                }
            }

            private ManagementBaseObject _baseObject;
            private ManagementObjectCollection.ManagementObjectEnumerator _enumerator;


            /// <summary>
            /// Initialize construtor of this class
            /// </summary>
            /// <param name="query">Query on which data need to be fetch</param>
            /// <param name="scope">Scope in which managemnt class exist</param>
            public ManagementProperties(string query, string scope)
            {
                ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(scope, query);
                // With ReturnImmediately false, Get completes the query before returning instead
                // of handing back a semi-synchronous result.
                managementObjectSearcher.Options.ReturnImmediately = false;
                ManagementObjectCollection collection = managementObjectSearcher.Get();

                this._enumerator = collection.GetEnumerator();
            }
            /// <summary>
            /// Moves to the next management class instance
            /// </summary>
            /// <returns>False if no instance left </returns>
            public bool MoveNext()
            {
                // Errors while enumerating, such as provider or access failures, are logged and
                // treated as the end of the result set, so callers see fewer rows and no
                // exception.
                try
                {
                    bool isMore = _enumerator.MoveNext();
                    if (isMore)
                    {
                        // The current object is kept so the indexer returns properties of the
                        // latest row. Before the first successful move it is null, and the indexer
                        // throws.
                        _baseObject = _enumerator.Current;
                    }
                    return isMore;
                }
                catch (Exception ex)
                {                    
                    ProviderDataQuery.LOG.Debug("Error while iterating on a WMI result set", ex);
                    return false;
                }
            }

            public bool LoadNext()
            {                
                try
                {
                    bool isMore = _enumerator.MoveNext();

                    if (isMore)
                    {
                        _baseObject = _enumerator.Current;
                    }

                    return isMore;

                }
                catch (Exception ex)
                {
                    ProviderDataQuery.LOG.Debug("Error while iterating on a WMI result set", ex);
                    return false;
                }
            }

            /// <summary>
            ///  Invoke method in a wmi class
            /// </summary>
            /// <param name="methodName"> Name of method to invoke</param>
            /// <param name="argList"> Array of arguments to sned to method to invoke</param>
            /// <returns> return the value, which after invoke</returns>
            public object InvokeMethod(string methodName, string[] argList)
            {
                // The method runs on the current row, so call it only after a successful MoveNext.
                // The cast assumes the row is a ManagementObject.
                return ((ManagementObject)_enumerator.Current).InvokeMethod(methodName, argList);
            }
            /// <summary>
            ///  Invoke method in a wmi class
            /// </summary>
            /// <param name="methodName"> Name of method to invoke</param>
            /// <param name="argList"> Array of arguments to sned to method to invoke</param>
            /// <returns> return the value, which after invoke</returns>
            public object InvokeMethod(string methodName, object[] argList)
            {
                return ((ManagementObject)_enumerator.Current).InvokeMethod(methodName, argList);
            }

        }

        /// <summary>
        /// IPropertyEnumerable Implementation for a list of dictionaries
        /// </summary>
        private class NativeDictionary : IPropertyEnumerable
        {
            private List<Dictionary<string, object>>.Enumerator _enumerator;
            private Dictionary<string, object> _currentDictionary;

            /// <summary>
            /// Gets the value from the current dictionary.
            /// </summary>
            /// <param name="propertyName"> Property name to read from</param>
            /// <returns>This providers' value from property Name</returns>
            public object this[string propertyName]
            {
                get
                {
                    // The dictionary indexer throws KeyNotFoundException for an absent key rather
                    // than returning null. The null defaults in the Read methods apply only to
                    // keys that are present with a null value.
                    return this._currentDictionary[propertyName];
                }
            }

            public NativeDictionary(List<Dictionary<string, object>> dictionaryList)
            {
                // The list enumerator is invalidated if the caller changes the list after this
                // point, and the next MoveNext then throws.
                this._enumerator = dictionaryList.GetEnumerator();
            }

            /// <summary>
            /// Moves to the next dictionary
            /// </summary>
            /// <returns>False if no dictionary left </returns>
            public bool MoveNext()
            {
                bool isMore = this._enumerator.MoveNext();
                if (isMore)
                {
                    this._currentDictionary = this._enumerator.Current;
                }
                return isMore;
            }

            public bool LoadNext()
            {                
                bool isMore = this._enumerator.MoveNext();
                if (isMore)
                {
                    this._currentDictionary = this._enumerator.Current;
                }
                return isMore;
            }

            public object InvokeMethod(string methodName, string[] argList)
            {
                throw new NotImplementedException();
            }

            public object InvokeMethod (string methodName, object[] argList)
            {
                throw new NotImplementedException();
            }
        }

        private class WindowsEventsLog : IPropertyEnumerable
        {
            private EventLogReader _eventLogReader;
            private Dictionary<string, object> _currentEvent;
            private string _channel;

            private enum DegradationType
            {
                BootIsDegradation, ShutdownIsDegradation, StandbyIsDegradation
            }
            public WindowsEventsLog(string channel, string xpathQuery)
            {
                EventLogQuery eventLogQuery = new EventLogQuery(channel, PathType.LogName, xpathQuery);

                _eventLogReader = new EventLogReader(eventLogQuery);
                _channel = channel;
            }

            public object this[string propertyName]
            {
                get
                {
                    // The event indexers throw KeyNotFoundException for names not set by the last
                    // MoveNext or LoadNext, and they throw on null before the first successful
                    // move.
                    return this._currentEvent[propertyName];
                }
            }
            #region TryGetPropertyValue
            private T GetPropertyValue<T> (EventRecord eventRecord, string propertyName)
            {
                try
                {
                    // The value is read by reflection from the EventRecord property of that name.
                    // A missing property, a null value cast to a value type, or a wrong T all land
                    // in the catch.
                    return (T)eventRecord.GetType().GetProperty(propertyName).GetValue(eventRecord, null);
                }
                catch (Exception ex)
                {                   
                    LOG.Debug("Can not parse propertyName : " + propertyName + " with error msg:" + ex.Message);

                    // On failure, a string request gets an empty string rather than null, so the
                    // callers' ToString and IsNullOrEmpty checks never see null from this path.
                    // Other types get default(T), for example Guid.Empty or 0.
                    if (typeof(T).Name.ToLower().Equals("string"))
                    {                        
                        return (T)Convert.ChangeType(string.Empty, typeof(T));
                    }
                    else
                    {                        
                        return default(T);
                    }
                }
            }
            #endregion
            

            /// <summary>
            /// MoveNext builds the general event fields, while LoadNext builds the boot, shutdown
            /// and standby performance fields from the same reader. Both consume events from one
            /// shared reader, so mixing the two calls on one query skips events for the other.
            /// </summary>
            public bool MoveNext()
            {
                // ReadEvent returns null when the reader has no events left, which ends iteration.
                EventRecord eventInstance = _eventLogReader.ReadEvent();

                if (eventInstance == null)
                {
                    _eventLogReader.Dispose();
                    return false;
                }

                _currentEvent = new Dictionary<string, object>();

                #region initialize _currentEvent Value
                #region Default/Mandatory Property Variable Value
                _currentEvent["ProviderEventGuid"] = this.GetPropertyValue<Guid>(eventInstance, "ProviderId").ToString();
                _currentEvent["Version"] = this.GetPropertyValue<byte>(eventInstance, "Version").ToString();
                _currentEvent["Task"] = this.GetPropertyValue<int>(eventInstance, "Task").ToString();
                _currentEvent["Opcode"] = this.GetPropertyValue<short>(eventInstance, "Opcode").ToString();
                _currentEvent["Keywords"] = this.GetPropertyValue<long>(eventInstance, "Keywords").ToString();
                _currentEvent["EventRecordId"] = this.GetPropertyValue<long>(eventInstance, "RecordId").ToString();
                _currentEvent["CorrelationActivityId"] = this.GetPropertyValue<Guid>(eventInstance, "RelatedActivityId").ToString();
                _currentEvent["ExecutionProcessId"] = this.GetPropertyValue<int>(eventInstance, "ProcessId").ToString();
                _currentEvent["Channel"] = string.IsNullOrEmpty(_channel) ? string.Empty : _channel;
                #endregion
                _currentEvent["Level"] = this.GetPropertyValue<byte>(eventInstance, "Level").ToString();
                _currentEvent["ProviderName"] = this.GetPropertyValue<string>(eventInstance, "ProviderName");
                // WinEventID and DateTime are stored as int and DateTime, unlike the fields above,
                // which are stored as text.
                _currentEvent["WinEventID"] = this.GetPropertyValue<int>(eventInstance, "Id");
                _currentEvent["DateTime"] = this.GetPropertyValue<DateTime>(eventInstance, "TimeCreated");
                _currentEvent["OpcodeDisplayName"] = this.GetPropertyValue<string>(eventInstance, "OpcodeDisplayName");
                // The names come as a list of strings, joined here with commas.
                string keywordDisplayName = string.Join(",", this.GetPropertyValue<IEnumerable<string>>(eventInstance, "KeywordsDisplayNames") ?? Enumerable.Empty<string>());

                if (string.IsNullOrEmpty(keywordDisplayName))
                {
                    _currentEvent["KeywordsDisplayNames"] = string.Empty;
                }
                else
                {
                    // Joining a one-item array returns that item unchanged.
                    _currentEvent["KeywordsDisplayNames"] = string.Join(",", new string[] { keywordDisplayName });
                }

                try
                {
                    // FormatDescription can throw when the provider's message resources cannot be
                    // loaded. A fixed warning text is stored instead so one unreadable message
                    // does not stop iteration.
                    _currentEvent["Message"] = eventInstance.FormatDescription();
                }
                catch (Exception)
                {
                    _currentEvent["Message"] = "!WARNING: Unable to parse message format";
                }
                // Only the first event data value is kept. It is empty when the event has no
                // properties or the read fails.
                _currentEvent["EventDataAtIndex0"] = GetEventRecordPropertiesValue(eventInstance, 0);
                #endregion
                eventInstance.Dispose();
                return true;
            }

            private string GetEventRecordPropertiesValue(EventRecord eventRecord, int propertyIndex)
            {
                string eventRecordProperty = string.Empty;
                try
                {
                    if (eventRecord != null)
                    {
                        var eventRecordProperties = eventRecord.Properties;
                        if (eventRecordProperties != null && eventRecordProperties.Count > 0)
                        {
                            // ElementAtOrDefault returns null for an out-of-range index instead of
                            // throwing.
                            EventProperty eventProperty = eventRecordProperties.ElementAtOrDefault(propertyIndex);
                            if (eventProperty != null)
                            {
                                eventRecordProperty = Convert.ToString(eventProperty.Value);
                            }
                        }
                    }
                }
                catch
                {
                    //no need to add any loging as value is no needed always witin this log means we can get null empty or even just white space
                }
                return eventRecordProperty;
            }

            public bool LoadNext()
            {                
                EventRecord eventInstance = _eventLogReader.ReadEvent();

                if (eventInstance == null)
                {
                    _eventLogReader.Dispose();
                    return false;
                }
                // The event is read through its XML form so the named Data items can be looked up
                // by name. Setting XmlResolver to null keeps LoadXml from resolving external
                // entities.
                string eventXML = eventInstance.ToXml();
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(eventXML);
                Dictionary<string, string> dicEventData = new Dictionary<string, string>();
                // Every Data element is keyed by its Name attribute. A Data element without Name
                // gives a null key and makes Add throw, and two elements with the same Name throw
                // on the duplicate. Either case ends LoadNext with an exception.
                foreach (XmlNode node in doc.GetElementsByTagName("Data"))
                {
                    string value = node.InnerText;
                    string key = node.Attributes["Name"]?.InnerText;
                    dicEventData.Add(key, value);
                }

                _currentEvent = new Dictionary<string, object>();

                // TimeCreated.Value throws if the record has no creation time.
                _currentEvent["DateTime"] = eventInstance.TimeCreated.Value;
                _currentEvent["Channel"] = _channel;
                _currentEvent["WinEventID"] = eventInstance.Id;
                _currentEvent["Level"] = eventInstance.Level;

                // Boot events (id 100) report total time as the sum of main-path and post-boot
                // time, e.g. 12000 + 30000 gives "42000". Other events fall back in order to
                // TotalTime, ShutdownTime, StandbyResumeTotal, then "0". Convert.ToInt32 throws if
                // either part is not numeric, and the exception leaves LoadNext.
                _currentEvent["TotalTime"] = eventInstance.Id == 100 && dicEventData.ContainsKey("MainPathBootTime") && dicEventData.ContainsKey("BootPostBootTime")
                    ? (Convert.ToInt32(dicEventData["MainPathBootTime"]) + Convert.ToInt32(dicEventData["BootPostBootTime"])).ToString()
                    : (dicEventData.ContainsKey("TotalTime") ? dicEventData["TotalTime"] : (dicEventData.ContainsKey("ShutdownTime") ? dicEventData["ShutdownTime"] : (dicEventData.ContainsKey("StandbyResumeTotal") ? dicEventData["StandbyResumeTotal"] : "0")));

                _currentEvent["MPBT"] = eventInstance.Id == 100 && dicEventData.ContainsKey("MainPathBootTime") ? dicEventData["MainPathBootTime"] : "0";
                _currentEvent["BPBT"] = eventInstance.Id == 100 && dicEventData.ContainsKey("BootPostBootTime") ? dicEventData["BootPostBootTime"] : "0";
                _currentEvent["BPIT"] = eventInstance.Id == 100 && dicEventData.ContainsKey("BootPrefetchInitTime") ? dicEventData["BootPrefetchInitTime"] : "0";
                switch (eventInstance.Id)
                {
                    case 100:
                        // Ids 100, 200 and 300 index the matching degradation key directly, so an
                        // event without that Data item throws KeyNotFoundException out of
                        // LoadNext. The comparison is case-sensitive, so only the exact text
                        // "true" maps to "Yes".
                        _currentEvent["Degradation"] = dicEventData[DegradationType.BootIsDegradation.ToString()] == "true" ? "Yes" : "No";
                        break;
                    case 200:
                        _currentEvent["Degradation"] = dicEventData[DegradationType.ShutdownIsDegradation.ToString()] == "true" ? "Yes" : "No";
                        break;
                    case 300:
                        _currentEvent["Degradation"] = dicEventData[DegradationType.StandbyIsDegradation.ToString()] == "true" ? "Yes" : "No";
                        break;
                    default:
                        _currentEvent["Degradation"] = "No";
                        break;
                }

                // Missing or blank numeric fields default to "0" and missing or blank text fields
                // default to "NA". This keeps later numeric reads from returning 0 through the
                // null path or throwing on blank text.
                _currentEvent["DegTime"] = dicEventData.ContainsKey("DegradationTime") ? string.IsNullOrWhiteSpace(dicEventData["DegradationTime"]) ? "0" : dicEventData["DegradationTime"] : "0";

                _currentEvent["Name"] = dicEventData.ContainsKey("Name") ? string.IsNullOrWhiteSpace(dicEventData["Name"]) ? "NA" : dicEventData["Name"] : "NA";
                // FriendlyName falls back to DisplayDeviceFriendlyName, then to "NA".
                _currentEvent["FriendlyName"] = dicEventData.ContainsKey("FriendlyName") ? string.IsNullOrWhiteSpace(dicEventData["FriendlyName"]) ? "NA" : dicEventData["FriendlyName"] : (dicEventData.ContainsKey("DisplayDeviceFriendlyName") ? string.IsNullOrWhiteSpace(dicEventData["DisplayDeviceFriendlyName"]) ? "NA" : dicEventData["DisplayDeviceFriendlyName"] : "NA");
                _currentEvent["ProductName"] = dicEventData.ContainsKey("ProductName") ? string.IsNullOrWhiteSpace(dicEventData["ProductName"]) ? "NA" : dicEventData["ProductName"] : "NA";
                _currentEvent["Publisher"] = dicEventData.ContainsKey("CompanyName") ? string.IsNullOrWhiteSpace(dicEventData["CompanyName"]) ? "NA" : dicEventData["CompanyName"] : "NA";
                _currentEvent["Version"] = dicEventData.ContainsKey("Version") ? string.IsNullOrWhiteSpace(dicEventData["Version"]) ? "0" : dicEventData["Version"] : "0";
                _currentEvent["DName"] = dicEventData.ContainsKey("DeviceName") ? string.IsNullOrWhiteSpace(dicEventData["DeviceName"]) ? "NA" : dicEventData["DeviceName"] : "NA";
                _currentEvent["DFName"] = dicEventData.ContainsKey("DeviceFriendlyName") ? string.IsNullOrWhiteSpace(dicEventData["DeviceFriendlyName"]) ? "NA" : dicEventData["DeviceFriendlyName"] : "NA";
                _currentEvent["DVersion"] = dicEventData.ContainsKey("DeviceVersion") ? string.IsNullOrWhiteSpace(dicEventData["DeviceVersion"]) ? "0" : dicEventData["DeviceVersion"] : "0";
                _currentEvent["DTotalTime"] = dicEventData.ContainsKey("DeviceTotalTime") ? string.IsNullOrWhiteSpace(dicEventData["DeviceTotalTime"]) ? "0" : dicEventData["DeviceTotalTime"] : "0";
                _currentEvent["DDegTime"] = dicEventData.ContainsKey("DeviceDegradationTime") ? string.IsNullOrWhiteSpace(dicEventData["DeviceDegradationTime"]) ? "0" : dicEventData["DeviceDegradationTime"] : "0";

                _currentEvent["Reason"] = dicEventData.ContainsKey("Reason") ? (string.IsNullOrWhiteSpace(dicEventData["Reason"]) ? "0" : dicEventData["Reason"]) : "0";
                _currentEvent["Diagnosis"] = dicEventData.ContainsKey("Diagnosis") ? (string.IsNullOrWhiteSpace(dicEventData["Diagnosis"]) ? "0" : dicEventData["Diagnosis"]) : "0";
                _currentEvent["Scenario"] = dicEventData.ContainsKey("Scenario") ? (string.IsNullOrWhiteSpace(dicEventData["Scenario"]) ? "0" : dicEventData["Scenario"]) : "0";

                _currentEvent["IncidentTimeUtc"] = ReadIncidentTimeFromXml(dicEventData, eventInstance.Level);
                _currentEvent["DPath"] = ReadPath(dicEventData, eventInstance.Id);
                eventInstance.Dispose();
                return true;
            }
            public object InvokeMethod(string methodName, string[] argList)
            {
                throw new NotImplementedException();
            }



            private string ReadIncidentTimeFromXml(Dictionary<string, string> dicEventData, byte? eventLevel)
            {
                string incidentTime = null;
                string key = String.Empty;
                try
                {
                    // The first key present wins, in the order StartTime, BootStartTime,
                    // ShutdownStartTime. When none is present the placeholder key is not in the
                    // dictionary, so the lookup below throws and null is returned.
                    key = dicEventData.ContainsKey("StartTime") ? "StartTime" : (dicEventData.ContainsKey("BootStartTime") ? "BootStartTime" : (dicEventData.ContainsKey("ShutdownStartTime") ? "ShutdownStartTime" : "No-Key Found"));
                    // Only Critical, Error and Warning events carry an incident time. Any other
                    // level, including a null level, throws on purpose so the catch logs it, and
                    // the method returns null.
                    switch (eventLevel)
                    {
                        case (byte)(StandardEventLevel.Critical):
                        case (byte)(StandardEventLevel.Error):
                        case (byte)(StandardEventLevel.Warning):

                            incidentTime = Convert.ToString(dicEventData[key]).Trim();
                            break;
                        default:

                            throw new Exception(string.Format("No Event found of name '{0}'", (StandardEventLevel)(eventLevel)));
                    }
                }
                catch (Exception ex)
                {
                    LOG.Error(string.Format("Unable to reading IncidentTime from XML.\nKey : '{0}'.\nException : {1}", key, ex.Message));

                }
                return incidentTime;
            }

            protected virtual string ReadPath(Dictionary<string, string> eventData, int recordId)
            {
                string path = string.Empty;
                try
                {
                    // Ids 100 to 500 never report a path and return an empty string. Every other
                    // id takes Path when present and not blank.
                    switch (recordId)
                    {
                        case 100:
                            break;
                        case 200:
                            break;
                        case 300:
                            break;
                        case 400:
                            break;
                        case 500:
                            break;
                        default:
                            path = (eventData.ContainsKey("Path") ? (string.IsNullOrWhiteSpace(eventData["Path"]) ? string.Empty : eventData["Path"]) : string.Empty);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    LOG.Info(string.Format("Unable to read path from event data.\nException : {0}", ex.Message));
                }
                return path;
            }

            public object InvokeMethod(string methodName, object[] argList)
            {
                throw new NotImplementedException();
            }
        }
        /// <summary>
        ///   this class is Created/Added to allow provider iteratior code read data from Windows Defender Log
        /// </summary>
        private class WindowsDefenderEventsLog : IPropertyEnumerable
        {
            private readonly EventLogReader _eventLogReader;
            private Dictionary<string, object> _currentEvent;
            private readonly string _channel;

            /// <summary>
            /// Windows Defender Events implementation
            /// </summary>
            public WindowsDefenderEventsLog(string channel, string xpathQuery)
            {
                EventLogQuery eventLogQuery = new EventLogQuery(channel, PathType.LogName, xpathQuery);

                _eventLogReader = new EventLogReader(eventLogQuery);
                _channel = channel;
            }

            public object this[string propertyName]
            {
                get
                {
                    return this._currentEvent[propertyName];
                }
            }

            public object InvokeMethod(string methodName, string[] argList)
            {
                throw new NotImplementedException();
            }

            public object InvokeMethod(string methodName, object[] argList)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// This source supports only MoveNext; calling LoadNext throws.
            /// </summary>
            public bool LoadNext()
            {
                throw new NotImplementedException();
            }

            public bool MoveNext()
            {
                try
                {               
                    EventRecord eventInstance = _eventLogReader.ReadEvent();
                    if(eventInstance == null) {
                        _eventLogReader.Dispose();
                        return false;
                    }
                    _currentEvent = new Dictionary<string, object>();
                    _currentEvent["ProviderName"] = eventInstance.ProviderName;
                    _currentEvent["ProviderEventGuid"] = eventInstance.ProviderId;
                    _currentEvent["Channel"] = string.IsNullOrEmpty(_channel) ? string.Empty : _channel;
                    // TimeCreated.Value throws on a record without a creation time. The catch
                    // below then ends the iteration as if no events were left.
                    _currentEvent["DateTime"] = eventInstance.TimeCreated.Value;
                    _currentEvent["EventID"] = Convert.ToString(eventInstance.Id);
                    _currentEvent["Level"] = Convert.ToString(eventInstance.Level);
                    // Despite the key name, the stored value is the process id as text. When the
                    // id is absent the value is an empty string.
                    _currentEvent["ProcessName"] = string.IsNullOrWhiteSpace(Convert.ToString(eventInstance.ProcessId)) ? string.Empty : Convert.ToString(eventInstance.ProcessId);
                    
                    // Detection origin, type, source, status and action are read from the
                    // formatted message text, not from the XML Data items. Those values therefore
                    // depend on how the message is rendered.
                    SortedDictionary<string, string> sortedEventData = ConvertToSortedDictionary(eventInstance.FormatDescription());
                    string eventXML = eventInstance.ToXml();
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(eventXML);
                    Dictionary<string, string> dicEventData = new Dictionary<string, string>();
                    // This key rule matches the one in WindowsEventsLog.LoadNext: a missing Name
                    // attribute or a repeated Name throws. Here the catch below turns that into a
                    // logged false, which callers see as the end of results.
                    foreach (XmlNode node in doc.GetElementsByTagName("Data"))
                    {
                        string value = node.InnerText;
                        string key = node.Attributes["Name"]?.InnerText;
                        dicEventData.Add(key, value);
                    }
                    _currentEvent["ThreatID"] = GetEventData(dicEventData, "Threat ID");
                    _currentEvent["ThreatName"] = GetEventData(dicEventData, "Threat Name");
                    _currentEvent["Severity"] = GetEventData(dicEventData, "Severity Name");
                    _currentEvent["Category"] = GetEventData(dicEventData, "Category Name");
                    _currentEvent["Path"] = GetEventData(dicEventData, "Path");
                    _currentEvent["DetectionOrigin"] = GetEventDataDescription(sortedEventData, "Detection Origin");
                    _currentEvent["DetectionType"] = GetEventDataDescription(sortedEventData, "Detection Type");
                    _currentEvent["DetectionSource"] = GetEventDataDescription(sortedEventData, "Detection Source");
                    _currentEvent["Status"] = GetEventDataDescription(sortedEventData, "Action Status");
                    _currentEvent["Action"] = GetEventDataDescription(sortedEventData, "Action");
                    _currentEvent["ErrorCode"] = GetEventData(dicEventData, "Error Code");
                    _currentEvent["ErrorDescription"] = GetEventData(dicEventData, "Error Description");
                    _currentEvent["SignatureVersion"] = GetEventData(dicEventData, "Security intelligence Version");
                    _currentEvent["EngineVersion"] = GetEventData(dicEventData, "Engine Version");
                    eventInstance.Dispose();
                    return true;
                }
                catch (Exception ex)
                {
                    // Any failure while reading a record is logged at debug level and returned as
                    // false. Callers therefore cannot tell a failure apart from the end of the
                    // log.
                    LOG.Debug($"Error while fetching WindowsDefenderProvider data.\nError :: {ex}");               
                }
                return false;

            }
            private string GetEventData(Dictionary<string, string> eventData, string propertyName)
            {
                string result = string.Empty;
                try
                {

                    if (eventData != null && eventData.ContainsKey(propertyName) && !string.IsNullOrWhiteSpace(propertyName))
                    {
                        result = eventData[propertyName].ToString();
                    }
                }
                catch (Exception ex)
                {
                    LOG.Debug($"Error while fetching event Property.\nProperty :: {propertyName} \nError :: {ex}");
                }
                return result;
            }

            private string GetEventDataDescription(SortedDictionary<string, string> eventData, string propertyName)
            {
                string result = string.Empty;
                try
                {

                    if (eventData != null && eventData.ContainsKey(propertyName) && !string.IsNullOrWhiteSpace(propertyName))
                    {
                        result = eventData[propertyName].ToString();
                    }
                }
                catch (Exception ex)
                {
                    LOG.Debug($"Error while fetching event Property.\nProperty :: {propertyName} \nError :: {ex}");
                }
                return result;
            }
            private static SortedDictionary<string, string> ConvertToSortedDictionary(string input)
            {
                SortedDictionary<string, string> sortedEventData = new SortedDictionary<string, string>();
                try
                {
                    if (!string.IsNullOrEmpty(input))
                    {
                        // Splitting on both '\r' and '\n' with RemoveEmptyEntries turns "\r\n"
                        // breaks into single lines without empty entries between them.
                        char[] separators = "\r\n".ToCharArray();
                        var lines = input.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string line in lines ?? Enumerable.Empty<string>())
                        {
                            KeyValuePair<string, string> valuePair = SplitIntoKeyValue(line);
                            if (!string.IsNullOrEmpty(valuePair.Key))
                            {
                                // A later line with the same key overwrites the earlier one, so
                                // the last occurrence wins.
                                sortedEventData[valuePair.Key] = valuePair.Value;
                            }
                        }
                    }


                }
                catch (Exception ex)
                {
                    LOG.Debug($"Error while fetching event Property.\nProperty :: {input} \nError :: {ex}");
                }
                return sortedEventData;
            }
            private static KeyValuePair<string, string> SplitIntoKeyValue(string input, char separator = ':')
            {
                KeyValuePair<string, string> pair = new KeyValuePair<string, string>();
                try
                {
                    // The split is at the first separator only, so a value that itself contains
                    // ':' stays whole. For example "Path: C:\x" gives key "Path" and value "C:\x".
                    int index = input.IndexOf(separator);
                    if (index >= 0)
                    {
                        string key = input.Substring(0, index)?.Trim();
                        string value = input.Substring(index + 1, input.Length - index - 1)?.Trim() ?? string.Empty;
                        // A line with an empty key or an empty value yields a default pair with a
                        // null key, and the caller skips it.
                        if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
                        {
                            pair = new KeyValuePair<string, string>(key, value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LOG.Debug($"Error while fetching event Property.\nProperty :: {input} \nError :: {ex}");
                }
                return pair;
            }
        }

        /// <summary>
        /// Common access to the rows of a query result
        /// </summary>
        private interface IPropertyEnumerable
        {
            object this[string propertyName] { get; }

            bool MoveNext();

            bool LoadNext();

            object InvokeMethod(string methodName, string[] argList);

            object InvokeMethod(string methodName, object[] argList);
        }
    } //End public class ProviderDataQuery
}
