/*
 * XML-serializable snapshot of one process's resource use: CPU usage, base priority, memory size
 * and start time, with product and image details. These are added as c-prefixed elements to the
 * inherited ProcessInfo fields.
 */
using System;
using System.Xml.Serialization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    public class ResourceUsageInfoData : ProcessInfo
    {
        [XmlElement("c1")]
        public double CPUUsage { get; set; }

        [XmlElement("c2")]
        public int BasePriority { get; set; }

        [XmlElement("c3")]
        public string ProductName { get; set; }

        [XmlElement("c4")]
        public string Description { get; set; }

        [XmlElement("c5")]
        public long MemorySize { get; set; }

        [XmlElement("c6")]
        public string ImageName { get; set; }

        [XmlElement("c7")]
        public DateTime StartTime { get; set; }
    }
}
