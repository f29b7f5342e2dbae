namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    /// <summary>
    /// A Sample is a point in time event captured by a monitor
    /// </summary>
    public class Sample
    {
        /// <summary>
        /// Base for all samples; a subclass adds properties marked with aggregation attributes.
        /// </summary>
        public Sample() { }
    }
}
