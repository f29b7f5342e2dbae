/*
 * A handler accepts another IResponsibityHandler through SetHandler and turns a
 * ResponsibityHandlerRequest into an untyped object result.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;


namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    public interface IResponsibityHandler
    {
        void SetHandler(IResponsibityHandler handler);

        object ProcessInformation(ResponsibityHandlerRequest request);
    }
}
