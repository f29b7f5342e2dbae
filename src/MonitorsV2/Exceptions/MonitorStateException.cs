/*
 * Assembly-internal exception type that only carries a message.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Exceptions
{
    class MonitorStateException : Exception
    {
        public MonitorStateException(string message) : base(message)
        {
        }
    }
}
