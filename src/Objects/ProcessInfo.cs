/*
 * XML-serializable base description of a process: its window title, name, id and an integer type
 * code, under short a-prefixed element names shared by derived records.
 */
using System.Xml.Serialization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    public class ProcessInfo
    {
        [XmlElement("a1")]
        public string MainWindowTitle { get; set; }

        [XmlElement("a2")]
        public string ProcessName { get; set; }

        [XmlElement("a3")]
        public int Id { get; set; }

        [XmlElement("a4")]
        public int ProcessType { get; set; }
    }
}
