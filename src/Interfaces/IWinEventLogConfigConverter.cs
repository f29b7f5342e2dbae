/*
 * Turns an untyped input value, with an untyped default, into a list of T.
 */
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    public interface IWinEventLogConfigConverter<T>
    {
        List<T> ProcessData(object inputValue, object defaultValue);
    }
}
