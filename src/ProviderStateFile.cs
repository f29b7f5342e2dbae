using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using System.IO;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    public class ProviderStateFile
    {
        private readonly FileInfo _file;

        private readonly string _fullFileName;

        private readonly ILog LOG = LogManager.GetLogger(typeof(ProviderStateFile));

        public ProviderStateFile(string providerName)
        {
            // The state file is "<providerName>.dat" in the provider state folder.
            _fullFileName = Path.Combine(TouchpointAnalyticsClientConstants.ProviderStateFolder, string.Format("{0}.dat", providerName));
            _file = new FileInfo(_fullFileName);
        }

        public ProviderStateFile(FileInfo file)
        {
            _file = file;
            _fullFileName = _file.FullName;
        }

        /// <summary>
        /// Returns null for a missing file or empty decrypted content, which callers replace with
        /// an empty list.
        /// </summary>
        public string ReadFile()
        {
            // Asked of the disk each time, as another instance may have written or deleted the file.
            if (File.Exists(_file.FullName))
            {
                // decrypt the content
                string fileContent = CryptoUtils.DecryptString(File.ReadAllText(_file.FullName));

                // Check if the file as something or if it is empty
                if (!string.IsNullOrEmpty(fileContent))
                    return fileContent;
                else
                    return null;
            }
            else
            {
                return null;
            }
        }

        public void WriteToFile(string textToWrite)
        {
            // Empty text schedules the file for deletion instead of writing an encrypted empty
            // string, so a later ReadFile returns null.
            if (string.IsNullOrEmpty(textToWrite))
            {
                // Cleanup the file if there is nothing to write
                FileVersioning.Instance.ScheduleForDeletion(_file);

                return;
            }

            // encrypt the content and write it to the file
            FileVersioning.Instance.SetString(_file, CryptoUtils.EncryptString(textToWrite));
        }

        /// <summary>
        /// Deletes immediately by path, unlike WriteToFile with empty text, which only schedules
        /// deletion.
        /// </summary>
        public bool Delete()
        {
            return FileSystemUtils.DeleteFile(_fullFileName);
        }
    }
}
