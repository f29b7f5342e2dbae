namespace IXVEVO.TouchpointAnalyticsClient.Commons.Enums
{
    /// <summary>
    /// An enumeration depicting log levels    
    /// </summary>
    public enum LogLevelEnum
    {
        /// <summary>
        /// Log always. to be used only in exceptional circumstances
        /// </summary>
        LogAlway = 0,
        /// <summary>
        /// Log critical events, those that cause failure, but do not result in program stoppage
        /// </summary>
        Critical = 1,
        /// <summary>
        /// Log Error events which are critical for all functional progress of the product, and stop activity as a result.
        /// </summary>
        Error = 2,

        /// <summary>
        /// Log warning that may indicate the oncoming of an error event.
        /// </summary>
        Warning = 3,

        /// <summary>
        /// Log information events.
        /// </summary>
        Information = 4,

        /// <summary>
        /// Log verbose events.
        /// </summary>
        Verbose = 5
    }
}
