using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    /// <summary>
    /// Base of a link in a chain of responsibility; Handler is the next link.
    /// </summary>
    public abstract class ResponsibityBaseHandler : IResponsibityHandler
    {
        /// <summary>
        /// Null until SetHandler is called; a link then has no next link to pass a request to.
        /// </summary>
        protected IResponsibityHandler Handler { get; private set; }

        public void SetHandler(IResponsibityHandler handler)
        {
            // Replaces any earlier next link.
            Handler = handler;
        }

        public abstract object ProcessInformation(ResponsibityHandlerRequest request);
    }
}
