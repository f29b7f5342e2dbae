/*
 * Interface exposing the Type of an implementer's data class.
 */
using System;

namespace IXVEVO.Code.TouchpointAnalyticsClient.Commons.Interfaces
{
    public interface IHasDataclass
    {
        System.Type DataClassType { get; }
    }
}
