/*
 * Lets a message process itself and return an AbstractExternaAppMessage as its result.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages.Interface
{
    public interface IExternalAppMessage
    {
        AbstractExternaAppMessage ProcessMessage();
    }
}
