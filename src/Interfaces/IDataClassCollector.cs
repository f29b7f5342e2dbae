using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// Provides DataClass publication capabilities to Providers.
    /// </summary>
    public interface IDataClassCollector
    {
        /// <summary>
        /// Collects the specified DataClass.
        /// </summary>
        /// <typeparam name="T">The registered DataClass type to be collected.</typeparam>
        /// <param name="provider">The provider that owns the DataClass to collect.</param>
        /// <param name="dataClass">The DataClass to collect</param>
        void Collect<T>(Provider provider, T dataClass, bool canPublish = true) where T : DataClass;
    }
}
