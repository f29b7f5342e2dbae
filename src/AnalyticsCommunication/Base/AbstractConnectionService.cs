using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base
{
    ///<summary>Abstract implmentation for a connection service. This implement the idisposable pattern</summary>
    public abstract class AbstractConnectionService : IDisposable
    {
        /// <summary>
        /// Implementations are called when a session ends or the channel stops.
        /// </summary>
        public abstract void Dispose();

        /// <summary>
        /// Abstract so every connection type must provide its own description for the logs.
        /// </summary>
        public abstract override string ToString();
    }
}
