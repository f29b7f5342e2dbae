namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// Enumeration of Operating System Product Types
    /// </summary>
    public enum ProductTypes
    {
        /// <summary>
        /// X86 is first, so it is the default (zero) value.
        /// </summary>
        X86,
        X64
    }
}
