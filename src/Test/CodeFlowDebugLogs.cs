/*
 * Appends timestamped text lines to one log file and serialises all access through a single static
 * lock. Each write makes sure the folder exists, opens the file for append, writes one line of
 * time, thread id, level and message, then closes it. When a write fails, the exception goes to a
 * separate error file in the same folder, and a failure there is dropped.
 */
using System;
using System.IO;
using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Test
{
    /// <summary>
    /// Process-wide singleton that writes plain-text lines to its own GUID-named file under
    /// CommonApplicationData\IXVEVO\CryptoLogs.
    /// </summary>
    public class CodeFlowDebugLogs
    {
        /// <summary>
        /// The constructor, every write and DeleteFolder take this lock. The nested locks in
        /// WriteLog and CreateFolder work because Monitor locks can be re-entered on the same
        /// thread.
        /// </summary>
        private static readonly object _mLock = new object();
        
        private readonly DirectoryInfo _dirInfo;
        private readonly FileInfo _fileInfo;

        private static CodeFlowDebugLogs _instance;
        public static CodeFlowDebugLogs Instance
        {
            get
            {
                lock (_mLock)
                {
                    if (_instance == null)
                    {
                        _instance = new CodeFlowDebugLogs();
                    }
                    return _instance;
                }

            }
        }

        /// <summary>
        /// A failure here is swallowed and leaves both paths null. Later writes then throw inside
        /// WriteLog, and AppendWriteError fails quietly.
        /// </summary>
        private CodeFlowDebugLogs()
        {
            lock (_mLock)
            {
                try
                {
                    string commonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    _dirInfo = new DirectoryInfo(Path.Combine(commonPath, "IXVEVO", "CryptoLogs"));
                    _fileInfo = new FileInfo(Path.Combine(_dirInfo.FullName, string.Format("{0}.txt", Guid.NewGuid())));
                }
                catch { }
            }
        }
        public void Information(string content)
        {
            lock (_mLock)
            {
                WriteLog(content, LogLevel.Information);
            }
        }

        public void Error(string content)
        {
            lock (_mLock)
            {
                WriteLog(content, LogLevel.Error);
            }
        }

        public void Warning(string content)
        {
            lock (_mLock)
            {
                WriteLog(content, LogLevel.Warning);
            }
        }

        /// <summary>
        /// The folder is deleted recursively, along with any other log and error files in it, and
        /// failures are ignored. The next write creates the folder again.
        /// </summary>
        public void DeleteFolder()
        {
            lock (_mLock)
            {
                try
                {
                    _dirInfo.Refresh();
                    if (_dirInfo.Exists)
                    {
                        _dirInfo.Delete(true);
                    }
                }
                catch (Exception) { }
            }
        }
        private void CreateFolder()
        {
            lock (_mLock)
            {
                _fileInfo.Refresh();
                if (_fileInfo.Directory.Exists == false)
                {
                    _fileInfo.Directory.Create();
                }
            }
        }

        private void WriteLog(string content, LogLevel level)
        {
            lock (_mLock)
            {
                try
                {
                    CreateFolder();

                    // The file is reopened for each line, and FileShare.ReadWrite lets other
                    // handles stay open at the same time.
                    using (FileStream stream = _fileInfo.Open(FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        using (var writer = new StreamWriter(stream))
                        {
                            string logContent = string.Format("{0} : {1} : {2} : {3}",
                                DateTime.Now,
                                Thread.CurrentThread.ManagedThreadId,
                                level,
                                content);
                            writer.WriteLine(logContent);
                        }
                    }
                }
                catch (Exception exp)
                {
                    AppendWriteError(exp);
                }
            }
        }

        private void AppendWriteError(Exception exception)
        {
            try
            {
                lock (_mLock)
                {
                    // The file name holds the day and the time to the second. WriteAllText
                    // replaces any file that already has that name.
                    var file = new FileInfo(Path.Combine(_fileInfo.Directory.FullName, string.Format("Error_{0:ddMMyyyy_hhmmss}.txt", DateTime.Now)));
                    if (file.Directory.Exists == false)
                    {
                        file.Directory.Create();
                    }

                    string content = string.Format("{0} : {1} : {2} : {3}",
                    DateTime.Now,
                    Thread.CurrentThread.ManagedThreadId,
                    LogLevel.Error,
                    exception);

                    File.WriteAllText(file.FullName, content);
                }
            }
            catch { }
        }
        private enum LogLevel
        {
            Information,
            Warning,
            Error
        }

    }
}
