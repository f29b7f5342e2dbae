namespace IXVEVO.TouchpointAnalyticsClient.Commons.Enums
{
    /// <summary>
    /// This encapsulate the two change string handling complexity for the different cases, ToUpper or ToLower
    /// 
    /// </summary>
    public enum StringDataCasing
    {
        /// <summary>
        /// should represent string type handling based on convert to UPPER
        /// </summary>
        ToUpper,

        /// <summary>
        /// should represent string type handling based on convert to Lower
        /// </summary>
        ToLower
    }
}
