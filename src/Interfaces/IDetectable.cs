using Newtonsoft.Json;
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// Used for checking if a monitor or object class has resulted in successfully being detected.
    /// </summary>
    public interface IDetectable
    {
        /// <summary>
        /// Serialized detection result, kept as a string rather than a bool.
        /// </summary>
        string Detected { get; set; }
        /// <summary>
        /// The ID is excluded from JSON by Newtonsoft, so it is never written out with the detected
        /// object.
        /// </summary>
        [JsonIgnore]
        string ID { get; }
    }
}
