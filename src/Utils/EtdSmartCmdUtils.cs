/*
 * Drives an external disk self-test tool and turns its CSV output into DiskSelfTestAttributes
 * records. GetData is the entry point. It starts a short test unless an earlier one is still
 * running. It then polls the tool's status every few seconds until every progress value is
 * complete or a one-shot timer ends the wait, and finally asks for the self-test log and parses
 * it. Each tool run goes through Execute, which runs in the output file's folder and trims the
 * tool's log. The timer and its time-up flag are static, so every call shares them.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class EtdSmartCmdUtils
    {

        private static readonly ILog LOG = log4net.LogManager.GetLogger(typeof(EtdSmartCmdUtils));
        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(EtdSmartCmdUtils));
        internal static string ProviderName { get => typeof(EtdSmartCmdUtils).Name.Replace("Provider", string.Empty); }

        /// <summary>
        /// Execute runs this tool with its working directory set to the folder of DATA_FILE_NAME,
        /// and callers then read that file.
        /// </summary>
        public const string EXE_FILE_NAME = "ETD_SMARTCmd.exe";
        public const string DATA_FILE_NAME = "smartcmd.csv";
        public const string DISK_CHECK_FOLDER = "EtdSmartCmd";
        public const string SHORT_ARG = "--dst-startshort";
        public const string LONG_ARG = "--dst-startlong";
        public const string ABORT_ARG = "--dst-abort";
        public const string LOGSECTOR_ARG = "--dst-logsector";
        public const string STATUS_ARG = "--status";
        public const int SLEEP_INTERVAL = 5000; // Sleep 5 seconds
        public const long DEFAULT_PROBE_WAIT = 300000L; // Default wait time for probing a drive: 300000 msecs equals 5 min
        public const int MAX_LOG_SIZE = 2 * 1024 * 1024; // 2 megabytes

        static readonly object __SYNC_LOCK = new object();
        private static bool ETD_GetSmartCmdFailed = false;
        /// <summary>
        /// Set by the timer callback once the probe wait has elapsed; GetData's polling loop stops
        /// when it is true, and ResetTimer clears it for the next call.
        /// </summary>
        private static bool _probeWaitingIsUp = false;
        private static HashSet<DiskSelfTestAttributes> _data = new HashSet<DiskSelfTestAttributes>();

        /// <summary>
        /// Created anew by each GetData call; its period of 0 makes EndDiskProbing fire a single
        /// time.
        /// </summary>
        private static System.Threading.Timer _diskProbeTimer;

        /// <summary>
        /// The path is wrapped in a FileInfo, so it must name a file; the check against the
        /// embedded value is done by SecurityUtils.
        /// </summary>
        public static bool ExecutableIsSigned(string executableFolder)
        {
            return SecurityUtils.VerifyFileSignature(new FileInfo(executableFolder), "ltIeoabx6sZpCYtMVqVijvLX1V5z13IUSHfe0f+k9Ugu4Oe831hjLbAgZytxD/QcC6VXJRphRf8TaXgeKUMHKQ==");
        }

        /// <summary>
        /// Timer callback, run on a thread-pool thread: it disposes the timer and raises the flag
        /// that ends GetData's polling loop.
        /// </summary>
        private static void EndDiskProbing(System.Object stateInfo)
        {
            _diskProbeTimer.Dispose();
            _probeWaitingIsUp = true;
        }

        private static bool ProbingHasToContinue()
        {
            return !_probeWaitingIsUp;
        }

        private static Timer SetupTimer()
        {
            long msecs = LoadProbeWaitingTime();

            return new Timer(new TimerCallback(EndDiskProbing), null, msecs, 0);
        }

        /// <summary>
        /// Clears the time-up flag so the next GetData call waits afresh.
        /// </summary>
        private static void ResetTimer(Timer timer)
        {
            _probeWaitingIsUp = false;
            timer.Dispose();
            timer = null;
        }

        private static long LoadProbeWaitingTime()
        {
            string propertyPath = "providers.DiskSelfTest.diskProbingWaitTime";
            try
            {
                // The setting is in minutes: 10 becomes 10 × 1000 × 60 = 600000 ms.
                var msecs = TaConfigurationFile.Instance.ReadInt(propertyPath) * 1000 * 60; // Convert minutes to msecs
                return long.Parse(msecs.ToString());
            }
            catch (Exception)
            {
                // Any failure while reading or parsing the setting falls back to
                // DEFAULT_PROBE_WAIT and is reported to both log4net and the Windows event log.
                string logErrorMsg = $"Configuration property [{propertyPath}] could not be read. Using default value instead.";
                LOG.Warn(logErrorMsg);

                _logManager.LogWindowsEventWarning(logErrorMsg, WindowsEventCodes.DiskSelfTest_ConfigurationDiskProbeWaitTimeMissing);

                return DEFAULT_PROBE_WAIT;
            }
        }

        /// <summary>
        /// Runs the tool with --status so the output file is refreshed, then checks it. An empty
        /// progress list counts as done, because TrueForAll is true for an empty list.
        /// </summary>
        private static bool DiskCurrentScanProgressDone(FileInfo getSmartPath, FileInfo outputFile)
        {
            Execute(getSmartPath, outputFile, STATUS_ARG);
            return AllProgressesDone(ExtractDiskProbingProgress(outputFile));
        }

        /// <summary>
        /// Reads the file as it stands, without running the tool. Pending means at least one
        /// progress value and not all of them complete; an empty list is not pending.
        /// </summary>
        private static bool DiskLastScanProgressPending(FileInfo outputFile)
        {
            List<float> scanProgresses = ExtractDiskProbingProgress(outputFile);

            return scanProgresses.Count > 0 && !AllProgressesDone(scanProgresses);
        }

        private static bool OutputFileInInitialState(FileInfo output)
        {
            return !File.Exists(output.FullName);
        }

        public static HashSet<DiskSelfTestAttributes> GetData(string dataFolder, string executableFolder)
        {
            var outputFile = new FileInfo(Path.Combine(dataFolder, DATA_FILE_NAME));
            FileInfo getSmartPath = new FileInfo(Path.Combine(executableFolder, EXE_FILE_NAME));

            HashSet<DiskSelfTestAttributes> selfTestResults = new HashSet<DiskSelfTestAttributes>();

            // The folder must exist because Execute uses it as the tool's working directory.
            if (!outputFile.Directory.Exists)
            {
                outputFile.Directory.Create();
            }

            LOG.DebugFormat("GetData running: {0}", outputFile);

            // The file check comes first, so DiskLastScanProgressPending never reads a missing
            // file. With no file, or when the last test finished or left no progress, any running
            // test is aborted and a new short test started. A test still in progress is left
            // running and only waited on.
            if (OutputFileInInitialState(outputFile) || !DiskLastScanProgressPending(outputFile))
            {
                Execute(getSmartPath, outputFile, ABORT_ARG);

                Execute(getSmartPath, outputFile, SHORT_ARG);
            }

            _diskProbeTimer = SetupTimer();

            // Each pass runs --status (up to Execute's 10 second limit) and then sleeps 5 seconds.
            // The time-up flag is checked only between passes, so the loop can run up to about 15
            // seconds past the timer.
            while (!DiskCurrentScanProgressDone(getSmartPath, outputFile) && ProbingHasToContinue())
            {
                // Wait until the scan is done or the probing time is up
                Thread.Sleep(SLEEP_INTERVAL);
            }

            ResetTimer(_diskProbeTimer);

            // Checked again with a fresh status run; if time ran out before completion, no log is
            // read and the set returned is empty.
            if (DiskCurrentScanProgressDone(getSmartPath, outputFile))
            {
                // The log-sector run rewrites the output file into the drive and test-entry layout
                // that ParseGetSmartOutputFile reads.
                Execute(getSmartPath, outputFile, LOGSECTOR_ARG);

                selfTestResults = ParseGetSmartOutputFile(outputFile);
            }

            return selfTestResults;
        }

        private static void Execute(FileInfo exeFile, FileInfo outputFilePath, string arguments)
        {
            LOG.DebugFormat("Executing {0}, generating output {1}...", exeFile.FullName, outputFilePath.FullName);

            using (var process = Process.Start(new ProcessStartInfo(exeFile.FullName)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(outputFilePath.FullName),
                Arguments = arguments
            }))
            {
                // On timeout the process is killed and an exception thrown, which leaves GetData
                // as well. A non-zero exit code below only logs a warning and the method goes on.
                process.WaitForExit(10000); // Wait maximum 10 secs

                if (!process.HasExited)
                {
                    process.Kill();

                    string windowsEventLogErrorMessage = "ETD_SmartCMD utility didn't finish in able time.";
                    LOG.Warn(windowsEventLogErrorMessage);

                    _logManager.LogWindowsEventWarning(windowsEventLogErrorMessage, WindowsEventCodes.ETD_GetSmartCmdFailed);

                    throw new Exception(windowsEventLogErrorMessage);
                }

                if (process.ExitCode != 0)
                {
                    string windowsEventLogErrorMessage = $"ETD_GetSmartCmd failed during execution. Exit Code = {process.ExitCode}";
                    LOG.Warn(windowsEventLogErrorMessage);

                    _logManager.LogWindowsEventWarning(windowsEventLogErrorMessage, WindowsEventCodes.ETD_GetSmartCmdFailed);
                }
                LOG.DebugFormat("Process {0} finished", exeFile.FullName);

                // The tool's log is expected beside the CSV under the same name with .log;
                // FileInfo.Length throws FileNotFoundException if it is absent.
                var logFile = new FileInfo(outputFilePath.FullName.Replace(".csv", ".log"));
                // MAX_LOG_SIZE is 2 × 1024 × 1024 = 2097152 bytes. ShrinkFile cuts by line count,
                // not bytes: a 1000-line log keeps its last 100 lines.
                if (logFile.Length > MAX_LOG_SIZE)
                {
                    // Remove the first 90% of the log file, which holds the older logs.
                    FileSystemUtils.ShrinkFile(logFile.FullName, 0.9d);
                }
            }
        }

        /// <summary>
        /// Complete means 1.0 or more on ExtractDiskProbingProgress's scale, where hex "0A" gives
        /// 10 / 10.0 = 1.0.
        /// </summary>
        private static bool AllProgressesDone(List<float> progList)
        {
            return progList.TrueForAll(prog => prog >= 1.0f);
        }

        // <summary>
        // Reads the EtdSmartCmd "--status" output file and collects the progress of the disk tests.
        // Progress lines are the even lines whose fifth field is "PERC"; the sixth field holds the hex progress (Val = 0.5 for 50%).
        // Reading stops at the first even line that holds no progress.
        // </summary>
        // <param name="dataFile">the EtdSmartCmd output file.</param>
        // <returns>A list of floats containing the progress values found.</returns>
        private static List<float> ExtractDiskProbingProgress(FileInfo dataFile)
        {
            var dataLines = File.ReadAllLines(dataFile.FullName);
            int lineNumber = 0;

            List<float> progresses = new List<float>();
            
            LOG.DebugFormat("lines: {0}", dataLines.Length);

            foreach (var line in dataLines)
            {
                lineNumber += 1;
                // Odd lines (first, third, ...) are passed over without parsing; only even lines
                // can hold progress.
                bool oddLine = lineNumber % 2 != 0;

                try
                {
                    List<string> fields = null;

                    if (!oddLine)
                    {
                        fields = line
                            .Split(',')
                            .ToList()
                            .ConvertAll(str => str.Trim('"', ' '));

                        // At least seven fields are required even though only the fifth and sixth
                        // are read. The first even line that fails this test ends the scan, so
                        // progress values come only from the run of even lines at the top of the
                        // file.
                        if (fields.Count > 6 && fields[4].ToUpper().Equals("PERC"))
                        {
                            // Get Percent Value from Hex-Notated-String to Int32
                            int percentageWhole = Convert.ToInt32(fields[5], 16);
                            // Hex "05" becomes 5 / 10.0 = 0.5 and "0A" becomes 1.0; zero or
                            // negative values map to 0.
                            float percentageFloat = percentageWhole > 0 ? percentageWhole / 10.0f : 0f;

                            progresses.Add(percentageFloat);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    // A line that throws is logged and passed over; unlike a non-PERC line, it
                    // does not end the scan.
                    string logErrorMsg = "Unable to parse line output from ETD_GetSMART.exe";
                    LOG.Warn(logErrorMsg);

                    _logManager.LogWindowsEventWarning(logErrorMsg, WindowsEventCodes.GetSMART);
                }
            }

            return progresses;
        }

        public static HashSet<DiskSelfTestAttributes> ParseGetSmartOutputFile(FileInfo dataFile)
        {
            // A missing file yields an empty set instead of an exception.
            if (!dataFile.Exists)
            {
                return new HashSet<DiskSelfTestAttributes>();
            }

            HashSet<DiskSelfTestAttributes> selfTestResults = new HashSet<DiskSelfTestAttributes>();

            int lineNumber = 0;

            int driveIndex = 0;
            string driveSerialNumber = null;
            string driveModel = null;
            string driveFirmware = null;
            string driveType = null;

            bool skipNextLine = false;

            var dataLines = File.ReadAllLines(dataFile.FullName);
            LOG.DebugFormat("lines: {0}", dataLines.Length);


            foreach (var line in dataLines)
            {
                lineNumber += 1;

                // The skipped line has already advanced lineNumber, so the odd/even pairing stays
                // aligned.
                if (skipNextLine)
                {
                    skipNextLine = false;
                    continue;
                }

                bool oddLine = lineNumber % 2 != 0;

                try
                {
                    // Odd lines describe a drive as index, serial number, model, firmware and
                    // type; these values carry over to the test line that follows.
                    if (oddLine)
                    {
                        var driveFields = line
                            .Split(',')
                            .ToList()
                            .ConvertAll(str => str.Trim('"', ' '));

                        driveIndex = Int32.Parse(driveFields[0]);
                        driveSerialNumber = driveFields[1];
                        driveModel = driveFields[2];
                        driveFirmware = driveFields[3];
                        driveType = driveFields[4];
                    }
                    else
                    {
                        // Even lines hold test entries separated by ';'. Each entry is a comma
                        // list of test type, power-on hour, checkpoint, failing LBA, hex status,
                        // decimal percent and description, tied to the drive read on the line
                        // before.
                        var testEntries = line
                            .Split(';')
                            .ToList();

                        foreach (var singleTestInfo in testEntries)
                        {
                            var singleTestInfoFields = singleTestInfo
                               .Split(',')
                               .ToList()
                               .ConvertAll(str => str.Trim('"', ' '));

                            DiskSelfTestAttributes diskSelfTestAttributes = new DiskSelfTestAttributes();
                            diskSelfTestAttributes.Index = driveIndex;
                            diskSelfTestAttributes.DriveSerialNumber = driveSerialNumber;
                            diskSelfTestAttributes.DriveModel = driveModel;
                            diskSelfTestAttributes.DriveFirmwareRevision = driveFirmware;
                            diskSelfTestAttributes.DriveType = driveType;

                            diskSelfTestAttributes.TestType = Int32.Parse(singleTestInfoFields[0]);
                            diskSelfTestAttributes.PowerOnHour = Int64.Parse(singleTestInfoFields[1]);
                            diskSelfTestAttributes.Checkpoint = Int64.Parse(singleTestInfoFields[2]);
                            diskSelfTestAttributes.FailLba = Int64.Parse(singleTestInfoFields[3]);

                            // Get Status Value from Hex-Notated-String to Int32
                            diskSelfTestAttributes.Status = Convert.ToInt32(singleTestInfoFields[4], 16);
                            
                            diskSelfTestAttributes.Percent = Int32.Parse(singleTestInfoFields[5]);
                            diskSelfTestAttributes.StatusDescription = singleTestInfoFields[6];

                            selfTestResults.Add(diskSelfTestAttributes);
                        }
                    }
                }
                catch (Exception e)
                {
                    string logErrorMsg = "Unable to parse line output from ETD_GetSMART.exe";
                    LOG.Warn(logErrorMsg);

                    _logManager.LogWindowsEventWarning(logErrorMsg, WindowsEventCodes.GetSMART);

                    // When a drive line fails, its test line is skipped so those tests are not
                    // credited to the previous drive's fields. A failing test entry loses itself
                    // and any later entries on that line; entries already added stay.
                    if (oddLine)
                    {
                        skipNextLine = true;
                    }
                }
            }

            LOG.DebugFormat("extractedData: {0}", selfTestResults.Count);

            return selfTestResults;
        } // ParseGetSmartOutputFile

    }
}
