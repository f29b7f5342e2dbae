/*
 * Holds a dataclass key and name plus a map from version string to a list of entries of this same
 * type. The private constructor means only code inside this class can create instances with new.
 */
using System.Collections.Generic;
namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Metadata
{
    internal class ExternalAppsDataClassMetadata
    {
        private ExternalAppsDataClassMetadata()
        {
            FieldsByVersion = new Dictionary<string, List<ExternalAppsDataClassMetadata>>();
        }

        internal string Key { get; set; }
        internal string Name { get; set; }
        internal Dictionary<string, List<ExternalAppsDataClassMetadata>> FieldsByVersion { get; set; }
    }
}
