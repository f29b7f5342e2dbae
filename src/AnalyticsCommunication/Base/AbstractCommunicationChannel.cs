using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base
{
    /// <summary> Abstract implementation to the interface for a communication abstraction </summary>
    public abstract class AbstractCommunicationChannel
    {
        // Delegate for event onConected event handler
        public delegate void ConnectedEventHandler(AbstractConnectionService pConnectionService);

        // Delegate for onDisconnected event handler
        public delegate void DisconnectedEventHandler(AbstractConnectionService pConnectionService);

        // Delegate for onMessageReceived event handler
        public delegate string MessageReceivedEventHandler(AbstractConnectionService pConnectionService, string pMessage);

        /// <summary>Initialize the communication. The client will perform a connection and the server will wait for conections</summary>
        public abstract bool Start();

        /// <summary>Release the resources uses when communciaiton started</summary>
        public abstract bool Stop();
    }
}
