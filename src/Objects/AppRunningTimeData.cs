/*
 * XML-serializable record of a running application, with its start and record times and its
 * product name, description, image, version and type, added as short r-prefixed elements to the
 * a-prefixed ProcessInfo fields.
 */
using System;
using System.Xml.Serialization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    public class AppRunningTimeData : ProcessInfo
    {
        [XmlElement("r1")]
        public DateTime StartTime { get; set; }

        [XmlElement("r2")]
        public string ProductName { get; set; }

        [XmlElement("r3")]
        public string Description { get; set; }

        [XmlElement("r4")]
        public string ImageName { get; set; }

        [XmlElement("r5")]
        public string ProductVersion { get; set; }

        [XmlElement("r6")]
        public int ProductType { get; set; }

        [XmlElement("r7")]
        public DateTime RecordTime { get; set; }
    }
}
