/*
 * Builds, once, the folder paths under the shared data folder where external apps' metadata,
 * dataclass files and backups are kept.
 */
using System.IO;
using log4net;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication
{
    public class ExternalAppsConstants
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ExternalAppsConstants));

        public static string CommonDataFolderPath { get; private set; }
        public static readonly string METADATA_BASE_FOLDER = string.Empty;
        public static readonly string DATACLASS_BASE_FOLDER = string.Empty;
        public static readonly string BACKUP_BASE_FOLDER = string.Empty;

        /// <summary>
        /// The static constructor runs before first use of any member, so the string.Empty
        /// initializers are always replaced. For a root R, METADATA_BASE_FOLDER becomes R\External
        /// Apps\Metadata.
        /// </summary>
        static ExternalAppsConstants()
        {
            CommonDataFolderPath = TouchpointAnalyticsClientConstants.CommonDataFolderPath;

            METADATA_BASE_FOLDER = Path.Combine(CommonDataFolderPath, "External Apps", "Metadata");
            DATACLASS_BASE_FOLDER = Path.Combine(CommonDataFolderPath, "External Apps", "Dataclass");
            BACKUP_BASE_FOLDER = Path.Combine(CommonDataFolderPath, "External Apps", "_backup");
        }
    }
}
