using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// A class that provides custom transformations on a provider Unit.
    /// </summary>
    public interface IUnitTransformer
    {
        /// <summary>
        /// Transforms a Unit.
        /// </summary>
        /// <param name="unit">The unit to be transformed.</param>
        void Transform(Unit unit);
    }
}
