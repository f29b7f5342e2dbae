namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// Enumeration of Process types
    /// </summary>
    public enum ProcessTypes
    {
        /// <summary>
        /// BACKGROUND is first, so it is the default (zero) value.
        /// </summary>
        BACKGROUND,
        APP
    }
}
