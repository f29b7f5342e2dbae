namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages.Interface
{
    /// <summary>
    /// Marks the replies the system itself sends back to an external app.
    /// </summary>
    public interface IExternalAppSystemMessage
    {
    }
}
