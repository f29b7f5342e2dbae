namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    /// <summary>
    /// The request handed along a chain of IResponsibityHandler links.
    /// </summary>
    public class ResponsibityHandlerRequest
    {
        public ResponsibityHandlerRequest(object data)
        {
            Data = data;
        }

        /// <summary>
        /// Set once in the constructor; links cannot replace it, only change what it refers to.
        /// </summary>
        public object Data { get; }
    }
}
