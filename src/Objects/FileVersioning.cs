using System.IO;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// The write and delete path of the state files. No versioning session is active, so files
    /// are written and removed in place at once.
    /// </summary>
    public class FileVersioning
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FileVersioning));

        /// <summary>
        /// Every write and delete locks this single instance, so they run one at a time within the
        /// process.
        /// </summary>
        public static FileVersioning Instance { get; } = new FileVersioning();

        /// <summary>
        /// Not assigned anywhere in this class, so it reads false.
        /// </summary>
        public bool IsActive { get; }

        private FileVersioning()
        {
        }

        /// <summary>
        /// Returns the file to write to in place of the given one: the file itself while no session
        /// is active.
        /// </summary>
        public FileInfo AddFile(FileInfo file)
        {
            return file;
        }

        public void SetString(FileInfo file, string content)
        {
            lock (this)
            {
                // Directory is null for a root path; missing folders are created first so
                // WriteAllText does not fail.
                file.Directory?.Create();
                File.WriteAllText(file.FullName, content);
                // Refresh so Exists and Length on the caller's FileInfo show the written file.
                file.Refresh();
            }
        }

        public void ScheduleForDeletion(FileInfo file)
        {
            lock (this)
            {
                // A file already gone is not an error.
                if (File.Exists(file.FullName))
                {
                    LOG.DebugFormat("Deleting {0}", file.FullName);
                    File.Delete(file.FullName);
                }
                file.Refresh();
            }
        }

        public void ScheduleDirectoryForDeletion(DirectoryInfo directory)
        {
            lock (this)
            {
                if (Directory.Exists(directory.FullName))
                {
                    LOG.DebugFormat("Deleting {0}", directory.FullName);
                    // Recursive: the directory goes with all its content.
                    Directory.Delete(directory.FullName, true);
                }
                directory.Refresh();
            }
        }
    }
}
