/*
 * One usage sample for a graphics card, keyed by BusId: current clocks, engine and memory
 * utilizations, memory used and bandwidth, and a text reason for performance capping.
 */
using System.Runtime.Serialization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.TouchpointGraphicDataModel
{
    [DataContract]
    public class GraphicsMonitorModel : GraphicsBaseModel
    {
        [DataMember]
        public int BusId { get; set; }

        [DataMember]
        public double GPUClock { get; set; }

        [DataMember]
        public double GPUUtilization { get; set; }
 
        [DataMember]
        public double VideoEngineUtilization { get; set; }

        [DataMember]
        public double MemoryClock { get; set; }

        [DataMember]
        public double MemoryUsed { get; set; }

        [DataMember]
        public double MemoryControllerUtilization { get; set; }

        [DataMember]
        public double MemoryBandwidth { get; set; }

        [DataMember]
        public double DecoderUtilization { get; set; }

        [DataMember]
        public double EncoderUtilization { get; set; }

        /// <summary>
        /// The capping reason starts as an empty string, not null.
        /// </summary>
        [DataMember]
        public string PerformanceCappedReason { get; set; } = DEFAULT_STRING_VALUE;

        /// <summary>
        /// The base class does not override ToString, so this returns the full type name.
        /// </summary>
        public override string ToString()
        {
            return base.ToString();
        }
    }
}
