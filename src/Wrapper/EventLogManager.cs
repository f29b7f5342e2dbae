/*
 * Hands out IEventLog instances backed by EventLoggingWrapper: one configured by a type's
 * namespace, and one, internal to the assembly, configured by a provider.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper
{
    public class EventLogManager
    {
        public static IEventLog GetEventLogWrapper(Type type)
        {
            return new EventLoggingWrapper(type);
        }

        internal static IEventLog GetEventLogWrapper(Provider provider)
        {
            return new EventLoggingWrapper(provider);
        }

    }
}
