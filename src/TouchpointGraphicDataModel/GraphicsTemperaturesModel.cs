/*
 * Adds one long temperature value, GPUTemperatures, to the base GPU record.
 */
using System.Runtime.Serialization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.TouchpointGraphicDataModel
{
    [DataContract]
    public class GraphicsTemperaturesModel : GraphicsBaseModel
    {
        [DataMember]
        public long GPUTemperatures { get; set; }
    }
}
