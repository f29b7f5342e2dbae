namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// Specifies that a DataClass provides its own key for the database.
    /// </summary>
    public interface IDataClassKeyOverrider
    {
        /// <summary>
        /// The DataClass' custom key.
        /// </summary>
        string Key { get; }
    }
}
