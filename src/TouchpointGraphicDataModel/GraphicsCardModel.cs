/*
 * Hardware description of one graphics card: identifiers, bus, PCIe details, fill rates,
 * temperature limits, clocks, memory and core counts. Most nullable members start as null to mark
 * a value as not reported, but several start at 0 instead.
 */
using System.Runtime.Serialization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.TouchpointGraphicDataModel
{
    [DataContract]
    public class GraphicsCardModel : GraphicsBaseModel
    {
        [DataMember]
        public string DeviceId { get; set; } = DEFAULT_STRING_VALUE;

        [DataMember]
        public string SubsystemId { get; set; } = DEFAULT_STRING_VALUE;

        [DataMember]
        public string ChipName { get; set; } = DEFAULT_STRING_VALUE;

        /// <summary>
        /// BusId is not nullable, so an unset bus reads as 0 and cannot be told apart from bus 0.
        /// </summary>
        [DataMember]
        public int BusId { get; set; } = DEFAULT_INTEGER_VALUE;

        [DataMember]
        public string Manufacturer { get; set; } = DEFAULT_STRING_VALUE;

        [DataMember]
        public string BusInterface { get; set; } = DEFAULT_STRING_VALUE;

        /// <summary>
        /// The nullable measurements from here on start as null, which marks a value as not
        /// reported.
        /// </summary>
        [DataMember]
        public double? PCIeGeneration { get; set; } = null;

        [DataMember]
        public double? PCITransferRate { get; set; } = null;

        [DataMember]
        public int? PCILanes { get; set; } = null;

        [DataMember]
        public double? PixelFillRate { get; set; } = null;

        [DataMember]
        public double? TextureFillRate { get; set; } = null;

        [DataMember]
        public double? CUDACapability { get; set; } = null;

        [DataMember]
        public int? MaxTemperature { get; set; } = null;

        [DataMember]
        public int? TemperatureSlowdown { get; set; } = null;

        [DataMember]
        public int? TemperatureShutdown { get; set; } = null;

        /// <summary>
        /// GPUType and MemoryType start as null, unlike the other strings, which start empty.
        /// </summary>
        [DataMember]
        public string GPUType { get; set; } = null;

        [DataMember]
        public bool? MultiGPUSupport { get; set; }

        [DataMember]
        public double? GPUBoostClock { get; set; }

        /// <summary>
        /// GPUClockMax, MemoryClockMax and MemorySize start at 0 rather than null, so an unset
        /// value serializes as 0.
        /// </summary>
        [DataMember]
        public double? GPUClockMax { get; set; } = 0.0d;

        [DataMember]
        public double? MemoryClockMax { get; set; } = 0.0d;

        [DataMember]
        public double? MemoryBoostClock { get; set; }

        [DataMember]
        public int? MemorySize { get; set; } = 0;

        [DataMember]
        public int? MemorySharedSize { get; set; }

        [DataMember]
        public string MemoryType { get; set; } = null;

        [DataMember]
        public double? MemoryBandwidth { get; set; } = null;

        [DataMember]
        public int? MemoryBusWidth { get; set; } = null;

        [DataMember]
        public int? Cores { get; set; }

        [DataMember]
        public int? Shaders { get; set; }

    }
}
