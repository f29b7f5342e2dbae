/*
 * Generic XML root "p" that wraps a list of records as repeated "i" elements and a list of strings
 * as repeated "s" elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    [XmlRoot("p")]
    public class ProcessInfoList<T>
    {
        [XmlElement("i")]
        public List<T> Apps { get; set; }

        [XmlElement("s")]
       public List<string> Attributes { get; set; }
    }
}
