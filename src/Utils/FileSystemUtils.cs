using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Static file and folder helpers: ACLs, sizes, log trimming, plain and encrypted line reads
    /// and writes, and MSI version lookup.
    /// </summary>
    public class FileSystemUtils
    {
        #region Declarations

        #region HRESULT Codes    
        // http://msdn.microsoft.com/en-us/library/ms681382%28VS.85%29.aspx
        // The operation completed successfully.
        private const long ERROR_SUCCESS = 0x0;
        // The system cannot find the file specified.
        private const long ERROR_FILE_NOT_FOUND = 0x2;
        // Access is denied.
        private const long ERROR_ACCESS_DENIED = 0x5;
        private const long ERROR_FILE_INVALID = 0x000003EE;
        // Indicates that the datatype of a property is not valid for this operation.
        private const long ERROR_INVALID_DATATYPE = 0x00000714;

        // http://msdn.microsoft.com/en-us/library/aa378137%28VS.85%29.aspx
        // Unspecified error.
        private const long E_FAIL = -2147467259; // 0x80004005
        #endregion
        #region Functions - External
        // http://msdn.microsoft.com/en-us/library/aa370522%28VS.85%29.aspx
        [DllImport("msi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int MsiGetFileVersion(
            // Path to a valid and accessible Windows Installer package (i.e. MSI file).
            // Must include the drive letter and file name or the full UNC name.
            /* in, optional */ string szFilePath,

            // A pointer to a buffer that receives the returned version string that was 
            // stored on the summary information PID_REVNUMBER. 
            // If NULL is passed for this argument you can determine the size of the
            // required buffer by setting the pcchBufferLength parameter to zero. 
            // In this case the function will return the value ERROR_SUCCESS and store 
            // the required buffer size (i.e. the size of the summary information 
            // property plus one) in the location pointed to by pcchBufferLength. 
            // No data will be copied as in response to this NULL usage.
            /* out, optional */ StringBuilder lpVersionBuf,

            // If either of the lpVersionBuf or lpLangBuf parameters are NULL 
            // and lpVersionBuf parameter is not NULL, pcchVersionBuf must point to 
            // integer variable set to zero. After the function returns 
            // successfully, this integer variable will contain the size of the 
            // requested buffer or buffers (not including the null terminators). 
            // If lpVersionBuf is NULL, the function loads the buffer with the first 
            // PID_REVNUMBER value. If no valid summary information property exists 
            // for the given .msi database, the value in lpVersionBuf is the empty 
            // string and pcchVersionBuf is set to zero.
            // 
            // If neither of lpVersionBuf or lpLangBuf are NULL it points to an 
            // integer variable that specifies the size, in characters, of the 
            // buffer pointed to by the lpVersionSize parameter. This size should 
            // include the terminating null character. If lpVersionSize is NULL 
            // pcchVersionSize is ignored and should be NULL.
            // 
            // The size must be at least enough to contain a GUID including all 
            // braces and dashes and a trailing NULL character. The count returned 
            // does not include the terminating null character.
            ref int pcchVersionBuf,

            // A pointer to a buffer that receives the returned Language string that 
            // was stored on the summary information PID_TEMPLATE.
            // If NULL is passed for this argument you can determine the size of the
            // required buffer by setting the pcchBufferLength parameter to zero.
            // In this case the function will return the value ERROR_SUCCESS and store
            // the required buffer size (i.e. the size of the summary information
            // property plus one) in the location pointed to by pcchBufferLength. 
            // No data will be copied as in response to this NULL usage.
            /* out, optional */ string lpLangBuf,

            // If either of the lpVersionBuf or lpLangBuf parameters are NULL 
            // and lpLangBuf parameter is not NULL, pcchLangBuf must point to 
            // integer variable set to zero. After the function returns 
            // successfully, this integer variable will contain the size of the 
            // requested buffer or buffers (not including the null terminators). 
            // If lpLangBuf is NULL, the function loads the buffer with the first 
            // PID_TEMPLATE value. If no valid summary information property exists 
            // for the given .msi database, the value in lpLangBuf is the empty 
            // string and pcchLangBuf is set to zero.
            // 
            // If neither of lpVersionBuf or lpLangBuf are NULL it points to an 
            // integer variable that specifies the size, in characters, of the 
            // buffer pointed to by the lpLangSize parameter. This size should 
            // include the terminating null character. If lpLangSize is NULL 
            // pcchLangSize is ignored and should be NULL.
            // 
            // The size must be at least enough to contain a GUID including all 
            // braces and dashes and a trailing NULL character. The count returned 
            // does not include the terminating null character.
            ref int pcchLangBuf);

        #endregion
        #region Variables
        private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion
        #region Properties
        public static string BaseProviderDataSourcePath => TouchpointAnalyticsClientConstants.BaseExecutablePath;
        #endregion

        #endregion

        /// <summary>
        /// Grants BUILTIN\Users read and execute on a file, or on a folder and everything below it.
        /// Every failure is swallowed, so a partial result gives no signal.
        /// </summary>
        public static void AddFileSecurity(string fileOrFolderName)
        {
            try
            {
                FileSystemAccessRule fileSystemAccessRule = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                                         FileSystemRights.ReadAndExecute,
                                         AccessControlType.Allow);

                if (File.Exists(fileOrFolderName))
                {
                    FileSecurity fileSecurity = File.GetAccessControl(fileOrFolderName);

                    fileSecurity.AddAccessRule(fileSystemAccessRule);

                    File.SetAccessControl(fileOrFolderName, fileSecurity);
                }
                else if (Directory.Exists(fileOrFolderName))
                {
                    DirectorySecurity dirSecurity = Directory.GetAccessControl(fileOrFolderName);

                    dirSecurity.AddAccessRule(fileSystemAccessRule);

                    Directory.SetAccessControl(fileOrFolderName, dirSecurity);

                    foreach (var item in Directory.EnumerateFileSystemEntries(fileOrFolderName))
                    {
                        AddFileSecurity(item);
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Grants full control to Administrators and LocalSystem on the given path only. Entries
        /// below a folder get only the Users read rule, through AddFileSecurity. Access errors here
        /// are not caught.
        /// </summary>
        public static void AddPermissionToAdminUser(string path)
        {
            SecurityIdentifier builtinAdmin = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            SecurityIdentifier localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            FileSystemAccessRule builtinAdminRule = new FileSystemAccessRule(builtinAdmin, FileSystemRights.FullControl, AccessControlType.Allow);
            FileSystemAccessRule localSystemRule = new FileSystemAccessRule(localSystem, FileSystemRights.FullControl, AccessControlType.Allow);

            if (File.Exists(path))
            {
                FileSecurity fileSecurity = File.GetAccessControl(path);
                fileSecurity.AddAccessRule(builtinAdminRule);
                fileSecurity.AddAccessRule(localSystemRule);
                File.SetAccessControl(path, fileSecurity);
            }
            else if (Directory.Exists(path))
            {
                DirectorySecurity dirSecurity = Directory.GetAccessControl(path);
                dirSecurity.AddAccessRule(builtinAdminRule);
                dirSecurity.AddAccessRule(localSystemRule);
                Directory.SetAccessControl(path, dirSecurity);

                foreach (var item in Directory.EnumerateFileSystemEntries(path))
                {
                    AddFileSecurity(item);
                }

            }
        }

        /// <summary>
        /// Total size in bytes of all files below d. A folder whose file list is denied counts as
        /// 0, along with everything beneath it. A denial while listing subfolders still throws.
        /// </summary>
        public static long FolderSize(DirectoryInfo d)
        {
            long Size = 0;

            FileInfo[] fis;
            try
            {
                // retrieve list of files in current directory
                fis = d.GetFiles();
            }
            catch (System.UnauthorizedAccessException)
            {
                return Size;
            }

            // loop through each file
            foreach (FileInfo fi in fis)
            {
                Size += fi.Length;
            }

            // retrieve list of directories in current directory
            DirectoryInfo[] dis = d.GetDirectories();

            // loop through each directory
            foreach (DirectoryInfo di in dis)
            {
                // get size of the directory and add it to size of
                // its parent directory
                Size += FolderSize(di);
            }

            return Size;
        }

        /// <summary>
        /// Drops the first share of lines given by percentSize and keeps the rest. For example,
        /// 1000 lines with 0.9 keeps the last 100. The file is read twice: once to count lines and
        /// once to copy.
        /// </summary>
        public static void ShrinkFile(string fileName, double percentSize)
        {
            int nrLines = 0;

            using (StreamReader reader = new StreamReader(fileName))
                while (reader.ReadLine() != null) nrLines++;


            var qryKeepLines = File.ReadLines(fileName).Skip((int)(nrLines * percentSize));
            string tempFileName = fileName + ".tmp";

            // The kept lines go to a ".tmp" file that then replaces the original. A crash between
            // the delete and the move leaves only the temp file.
            File.WriteAllLines(tempFileName, qryKeepLines);
            
            File.Delete(fileName);
            File.Move(tempFileName, fileName);
        }

        public static bool DeleteFile(string fileName)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(fileName);
                if (fileInfo.Exists)
                {
                    fileInfo.Delete();
                    return true;
                }
            }
            catch (Exception eX)
            {
                LOG.Info("File Delete exception " + eX.Message);
                throw;
            }
            return false;
        }

        /// <summary>
        /// Empty or null content still writes an empty line. Errors are logged and return false.
        /// </summary>
        public static bool WriteLine(string path, string content, bool append, bool isHiddenFile = false)
        {
            StreamWriter streamWriter = null;
            try
            {
                // Creating over an existing hidden or system file is denied, so those attributes
                // are cleared first; they are set again below when asked for.
                if (!append && File.Exists(path))
                    File.SetAttributes(path, File.GetAttributes(path) & ~(FileAttributes.Hidden | FileAttributes.System));
                using (streamWriter = new StreamWriter(path, append))
                {
                    if (isHiddenFile)
                    {
                        // The attributes are set while the writer is open, so the file already
                        // exists at that point.
                        File.SetAttributes(path, FileAttributes.Hidden | FileAttributes.System);
                    }
                    if (string.IsNullOrEmpty(content))
                    {
                        content = string.Empty;
                    }
                    streamWriter.WriteLine(content);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (isHiddenFile) LOG.Error($"Fail to save content in hidden-file.\nException : {ex}");
                else LOG.Error($"Fail to save content at path [{path}].\nException : {ex}");
                return false;
            }
            finally
            {
                streamWriter?.Close();
            }
        }

        public static bool WriteLine(FileInfo fileInfo, string content, bool append = false, bool isHiddenFile = false)
        {
            if (fileInfo != null)
            {
                CreateFolder(fileInfo);
                return WriteLine(fileInfo.FullName, content, append, isHiddenFile);
            }
            else throw new Exception("File information can't be NULL.");
        }

        /// <summary>
        /// Write-Line with encryption
        /// </summary>
        /// <param name="path"></param>
        /// <param name="content"></param>
        /// <param name="append"></param>
        /// <param name="encrypt"></param>
        /// <param name="isHiddenFile"></param>
        /// <returns></returns>
        public static bool WriteLine(string path, string content, bool append, bool encrypt, bool isHiddenFile = false)
        {
            StreamWriter streamWriter = null;
            try
            {
                // As above: an existing hidden or system file can't be created over.
                if (!append && File.Exists(path))
                    File.SetAttributes(path, File.GetAttributes(path) & ~(FileAttributes.Hidden | FileAttributes.System));
                using (streamWriter = new StreamWriter(path, append))
                {
                    if (isHiddenFile)
                    {
                        File.SetAttributes(path, FileAttributes.Hidden | FileAttributes.System);
                    }
                    if (!string.IsNullOrEmpty(content))
                    {
                        if (encrypt)
                        {
                            content = CryptoUtils.EncryptString(content);
                        }
                        streamWriter.WriteLine(content);
                    }
                    else throw new Exception("Data cannot be 'Null/Empty'");
                }
                return true;
            }
            catch (Exception ex)
            {
                if (isHiddenFile) LOG.Error($"Fail to save content in hidden-file.\nException : {ex}");
                else LOG.Error($"Fail to save content at path [{path}].\nException : {ex}");
                return false;
            }
            finally
            {
                streamWriter?.Close();
            }
        }

        /// <summary>
        /// Splitting on both CR and LF with empty entries removed also drops blank lines. A missing
        /// file or a read error gives an empty array.
        /// </summary>
        public static string[] ReadLines(string path)
        {
            StreamReader streamReader = null;
            string[] data = new string[] { };
            try
            {
                if (File.Exists(path))
                {
                    string linesRead;
                    using (streamReader = new StreamReader(path))
                    {
                        linesRead = streamReader.ReadToEnd();
                        if (!string.IsNullOrEmpty(linesRead))
                        {
                            data = linesRead.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"Fail to Read-Lines at path [{path}].\nException : {ex}");
            }
            finally
            {
                streamReader?.Close();
            }
            return data;
        }

        /// <summary>
        /// Returns the whole file, trimmed, not just its first line. A missing file or a read error
        /// gives an empty string.
        /// </summary>
        public static string ReadLine(string path)
        {
            StreamReader streamReader = null;
            string data = string.Empty;
            try
            {
                if (File.Exists(path))
                {
                    using (streamReader = new StreamReader(path))
                    {
                        data = streamReader.ReadToEnd();
                        if (!string.IsNullOrEmpty(data))
                        {
                            data = data.Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"Fail to Read-Line at path [{path}].\nException : {ex}");
            }
            finally
            {
                streamReader?.Close();
            }
            return data;
        }

        /// <summary>
        /// Method to Get File-Version from Msi. Currently it's not working on Compiled Exe
        /// </summary>
        /// <param name="filePath">Complete File-Path</param>
        /// <returns>string</returns>
        public static string MsiGetFileVersion(string filePath)
        {
            string fileVersion = string.Empty;
            try
            {
                FileInfo file = new FileInfo(filePath);
                if (file != null && file.Exists)
                {
                    // The native call writes the version into a buffer of 255 characters and reports
                    // its real length.
                    int versionBufLength = 255;
                    int langBufLength = 0; // Language Buffer Length is not defined, hence passing Zero
                    StringBuilder versionBuf = new StringBuilder(versionBufLength);
                    string langBuf = null;

                    int err = FileSystemUtils.MsiGetFileVersion(filePath, versionBuf, ref versionBufLength, langBuf, ref langBufLength);

                    if (err == ERROR_SUCCESS && versionBufLength > 0)
                    {
                        fileVersion = versionBuf.ToString();
                    }
                    else throw new Exception($"Failed to get File-Version from msi.dll at path '{filePath}'.\nError-Value : [{err}]\nVersion-Buffer : [{versionBufLength}] ");
                }
                else throw new Exception($"No file present at path '{filePath}'");
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return fileVersion;
        }

        /// <summary>
        /// Reading content from file
        /// </summary>
        /// <param name="path"></param>
        /// <param name="isEncrypted"></param>
        /// <returns></returns>
        public static string ReadLine(string path, bool isEncrypted)
        {
            string data = string.Empty;
            try
            {
                data = ReadLine(path);
                if (isEncrypted && !string.IsNullOrEmpty(data))
                {
                    data = CryptoUtils.DecryptString(data);
                    data = string.IsNullOrEmpty(data) ? string.Empty : data.Trim();
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"Fail to Read-Line at path [{path}].\nException : {ex}");
            }
            return data;
        }

        public static List<string> GetFiles(string path, string searchPattern)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(path);
            FileInfo[] fileList = dirInfo.GetFiles(searchPattern);
            List<string> fileNames = new List<string>();
            foreach (FileInfo file in fileList)
            {
                fileNames.Add(file.FullName);
            }

            return fileNames;
        }

        public static List<string> GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(path);
            FileInfo[] fileList = dirInfo.GetFiles(searchPattern, searchOption);
            List<string> fileNames = new List<string>();
            foreach (FileInfo file in fileList)
            {
                fileNames.Add(file.FullName);
            }

            return fileNames;
        }

        public static bool FileExist(string fileName)
        {
            return new FileInfo(fileName).Exists;
        }

        public static bool DirectoryExist(string dirName)
        {
            try
            {
                return new DirectoryInfo(dirName).Exists;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static void DirectoryDelete(string dirName, bool recursive)
        {
            try
            {
                DirectoryInfo info = new DirectoryInfo(dirName);
                info.Delete(recursive);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static void FileDelete(string fileName)
        {
            try
            {
                new FileInfo(fileName).Delete();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static DirectoryInfo CreateDirectory(string path)
        {
            try
            {
                DirectoryInfo info = new DirectoryInfo(path);
                info.Create();
                return info;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static void CopyTo(string sourceFileName, string destFileName, bool overwrite)
        {
            try
            {
                FileInfo info = new FileInfo(sourceFileName);
                info.CopyTo(destFileName, overwrite);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// An empty file returns an empty string without trying to decrypt it. Errors go to the
        /// caller.
        /// </summary>
        public static string ReadAllText(string fileName, bool isEncrypted)
        {
            try
            {
                string fileData = string.Empty;
                StreamReader reader = null;

                using (reader = new StreamReader(fileName))
                {
                    fileData = reader.ReadToEnd();
                    if (!string.IsNullOrEmpty(fileData))
                    {
                        if (isEncrypted)
                        {
                            fileData = CryptoUtils.DecryptString(fileData);
                        }

                        return fileData;
                    }
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static FileStream OpenRead(string path)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(path);
                return fileInfo.OpenRead();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Creation of Folder from File-Path
        /// </summary>
        /// <param name="fileInfo">File-Path in FileInfo</param>
        /// <returns></returns>
        public static bool CreateFolder(FileInfo fileInfo)
        {
            bool isCreate = false;
            try
            {
                DirectoryInfo folderPath = new DirectoryInfo(fileInfo.Directory.FullName);
                if (!folderPath.Exists)
                {
                    folderPath.Create();
                }
                isCreate = true;
            }
            catch (Exception ex)
            {
                throw new Exception($"Unable to create folder at path : [{fileInfo}] exception : {ex}");
            }
            return isCreate;
        }

        /// <summary>
        /// Creation of Folder
        /// </summary>
        /// <param name="path">Folder-Path</param>
        /// <returns></returns>
        public static bool CreateFolder(string path)
        {
            bool isCreate = false;
            try
            {
                DirectoryInfo di = new DirectoryInfo(path);
                if (!di.Exists)
                {
                    di.Create();
                }
                isCreate = true;
            }
            catch (Exception ex)
            {
                throw new Exception($"Unable to create folder at path : [{path}] exception : {ex}");
            }
            return isCreate;
        }

        /// <summary>
        /// The folder is created before ACLs are applied. Every failure, including the test switch
        /// that turns ACLs off, is only logged.
        /// </summary>
        public static void AddACLtoAdmin(string dir_path, bool callByService)
        {
            try
            {
                CreateFolder(dir_path);

                if (TestingProperties.Instance.TestDisableAcl)
                {
                    throw new Exception("ACL configuration disabled by testing properties");
                }

                AccessControlUtils accessControl = new AccessControlUtils(dir_path, callByService);

                // A hide failure is logged only when applying the ACL succeeded. If
                // ApplyACLToFolder returns false, HideFileandFolder is never called.
                if (accessControl.ApplyACLToFolder() && !accessControl.HideFileandFolder())
                {
                    LOG.Info($"Unable to hide folder/Directory at path '{dir_path}'");
                }
            }
            catch (Exception ex)
            {
                LOG.Info($"Exception in AddACLtoAdmin: {ex.Message}");
            }
        }

        /// <summary>
        /// Reading Data from file (Same function also shared with TA Service)
        /// </summary>
        /// <param name="path">File Path</param>
        /// <returns>string</returns>
        public static string ReadLineWithPermission(string path)
        {
            string data = string.Empty;
            try
            {
                data = ReadLineWithPermission(new FileInfo(path));
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return data;
        }

        /// <summary>
        /// Reading Data from file (Same function also shared with TA Service)
        /// </summary>
        /// <param name="fileInfo">File Path in FileInfo</param>
        /// <returns>string</returns>
        public static string ReadLineWithPermission(FileInfo fileInfo)
        {
            string data = string.Empty;
            try
            {
                if (fileInfo != null)
                {
                    fileInfo.Refresh();
                    if (fileInfo.Exists)
                    {
                        using (FileStream file = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            using (StreamReader reader = new StreamReader(file))
                            {
                                data = reader.ReadToEnd();
                            }
                        }
                    }
                    else throw new Exception($"No file found at path '{fileInfo.FullName}'");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return data;
        }


        /// <summary>
        /// Returns the creation time of the file at "filePath".
        /// Returns "defaultValue" if the file doesn't exist.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static T GetCreationTime<T>(string filePath, T defaultValue = default(T))
        {
            var file = new FileInfo(filePath);

            if (file.Exists)
            {
                return (T)(object)file.CreationTime;
            }

            return defaultValue;
        }


        public static T GetLastWriteTime<T>(string filePath, T defaultValue = default(T))
        {
            var file = new FileInfo(filePath);

            if (file.Exists)
            {
                return (T)(object)file.LastWriteTime;
            }

            return defaultValue;
        }
    }
}
