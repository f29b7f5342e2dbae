/*
 * XML record under root "h" for an installed Windows Store app, holding an index, a resource
 * string and a display name.
 */
using System;
using System.Xml.Serialization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    [XmlRoot("h")]
    public class WinStoreAppsInstallData
    {
        [XmlElement("w1")]
        public int Index { get; set; }

        [XmlElement("w2")]
        public string ResourceString { get; set; }

        [XmlElement("w3")]
        public string DisplayName { get; set; }

    }
}
