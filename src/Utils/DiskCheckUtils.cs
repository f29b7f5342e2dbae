/*
 * Runs an external SMART reader into a shared data folder and parses its output into per-attribute
 * records. It caches both the full record set and a per-drive summary in static fields. GetData is
 * the entry point: under one lock it checks whether the cached data is missing or stale, and if so
 * runs Execute and then PrepEventsToBeRead, which parses the file and rebuilds the drive
 * dictionary from the fresh records. LoadDiskAttributes calls GetData and hands back that
 * dictionary. Every caller in the process shares the results, which refresh only once the data
 * file is thirty minutes old or more.
 */
using log4net;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class DiskCheckUtils
    {
        public const string EXE_FILE_NAME = "ETD_GetSMART.exe";
        public const string DATA_FILE_NAME = "smartatr.csv";
        public const string DISK_CHECK_FOLDER = "DiskCheck";

        private static readonly ILog LOG = LogManager.GetLogger(typeof(DiskCheckUtils));
        /// <summary>
        /// The type name contains no "Provider", so Replace leaves it as "DiskCheckUtils".
        /// </summary>
        internal static string ProviderName => typeof(DiskCheckUtils).Name.Replace("Provider", string.Empty);
        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(DiskCheckUtils));
        /// <summary>
        /// Null until the first GetData; GetData treats null as "never generated", so the first
        /// call always runs the executable. Each refresh assigns a new dictionary instead of
        /// changing this one.
        /// </summary>
        private static Dictionary<int, SmartDiskAttributes> _diskDictionary = null;
        /// <summary>
        /// PrepEventsToBeRead replaces this as a whole; callers of GetData receive the shared
        /// instance, not a copy.
        /// </summary>
        private static HashSet<SmartDiskAttributes> _data = new HashSet<SmartDiskAttributes>();
        /// <summary>
        /// Serializes GetData so two callers cannot run the executable or swap the caches at the
        /// same time.
        /// </summary>
        private static readonly object __SYNC_LOCK = new object();
        /// <summary>
        /// Combines the folder with the executable name and passes that file, together with a fixed
        /// string, to SecurityUtils.VerifyFileSignature. GetData does not call this, so any check
        /// has to happen before GetData.
        /// </summary>
        public static bool ExecutableIsSigned(string sharedExecutableFolder) => SecurityUtils.VerifyFileSignature(new FileInfo(Path.Combine(sharedExecutableFolder, EXE_FILE_NAME)), "ltIeoabx6sZpCYtMVqVijvLX1V5z13IUSHfe0f+k9Ugu4Oe831hjLbAgZytxD/QcC6VXJRphRf8TaXgeKUMHKQ==");

        /// <summary>
        /// Reads the static field after GetData has released its lock, so a concurrent refresh may
        /// hand back the newer instance. Keys are drive indexes, and the values carry only
        /// drive-level fields.
        /// </summary>
        public static Dictionary<int, SmartDiskAttributes> LoadDiskAttributes(string sharedDataFolder, string sharedExecutableFolder)
        {
            GetData(sharedDataFolder, sharedExecutableFolder);
            return _diskDictionary;
        }

        public static HashSet<SmartDiskAttributes> GetData(string sharedDataFolder, string sharedExecutableFolder)
        {
            lock (__SYNC_LOCK)
            {
                //create the directory if it doesn't exist
                var outputFilePath = new FileInfo(Path.Combine(sharedDataFolder, DATA_FILE_NAME));
                // Execute uses this folder as the process's working directory, so the folder has
                // to exist before the run.
                if (!outputFilePath.Directory.Exists)
                    outputFilePath.Directory.Create();

                var exePath = new FileInfo(Path.Combine(sharedExecutableFolder, EXE_FILE_NAME));
                LOG.DebugFormat("GetData running: {0}", outputFilePath);

                // With a cache present, regeneration happens only when the data file's last write
                // is 30 minutes old or more. A missing file reports a last write time of
                // 1601-01-01 UTC, so it also counts as too old.
                if (_diskDictionary == null
                    ||
                    (_diskDictionary != null && DiskCheckUtils.IsTooOld(outputFilePath)))
                {
                    LOG.Debug("Generating new data...");
                    // Parsing reads whatever file is at outputFilePath, so it has to wait until
                    // the process has exited.
                    Execute(exePath, outputFilePath);
                    PrepEventsToBeRead(outputFilePath);
                }
                else
                {
                    LOG.Info("No data needs to be generated.");
                }
                // A later refresh assigns a new set rather than clearing this one, so a set
                // already returned stays unchanged.
                return _data;
            }
        }

        static bool IsTooOld(FileInfo dataFile)
        {
            // Example: a file written at 10:00 UTC counts as too old from 10:30 UTC on, because
            // the comparison includes equality.
            return dataFile.LastWriteTimeUtc <= DateTime.UtcNow.AddMinutes(-30);
        }

        /// <summary>
        /// Starts the executable with no arguments and no window, with only the working directory
        /// set to the output file's folder; the output path itself is not passed. A non-zero exit
        /// code is only logged, so the caller goes on to parse whatever file is present.
        /// </summary>
        static void Execute(FileInfo exeFile, FileInfo outputFilePath)
        {
            LOG.DebugFormat("Executing {0}, generating output {1}...", exeFile.FullName, outputFilePath.FullName);
            //start the process
            ProcessStartInfo startInfo = new ProcessStartInfo(exeFile.FullName)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(outputFilePath.FullName)
            };

            using (Process process = new Process
            {
                StartInfo = startInfo
            })
            {
                if (!process.Start())
                {
                    var logEntry = "ETD_GetSmartExe failed to start.";
                    LOG.Warn(logEntry);
                    _logManager.LogWindowsEventWarning(logEntry, WindowsEventCodes.ETD_GetSmartExeStartFailed);
                }

                // No timeout: GetData holds its lock during this wait, so other callers wait as
                // long as the executable runs.
                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    var logEntry = string.Format("Process {0} failed during execution. ExitCode = {1}", exeFile.FullName, process.ExitCode);
                    LOG.Warn(logEntry);
                    _logManager.LogWindowsEventWarning(logEntry, WindowsEventCodes.ETD_GetSmartExeStartFailed);
                }
                else
                {
                    LOG.DebugFormat("Process {0} finished", exeFile.FullName);
                }
            }
        }

        static void PrepEventsToBeRead(FileInfo getSmartOutputDataFile)
        {
            // Order matters: the dictionary is built from the set just parsed.
            _data = ParseGetSmartOutputFile(getSmartOutputDataFile);
            _diskDictionary = GenerateDiskDictionary(_data);
        }

        /// <summary>
        /// Reads lines in pairs. Odd lines (1, 3, 5, ...) describe one drive as index, serial,
        /// model, firmware, type and interface. The following even line holds that drive's
        /// attributes as semicolon-separated records of ten comma-separated fields, and each record
        /// copies the drive fields from the last hardware line. A missing file gives an empty set.
        /// </summary>
        public static HashSet<SmartDiskAttributes> ParseGetSmartOutputFile(FileInfo dataFile)
        {
            if (!dataFile.Exists)
                return new HashSet<SmartDiskAttributes>();

            var extractedData = new HashSet<SmartDiskAttributes>();

            int lineNumber = 0;
            int index = 0;
            string driveSerialNumber = null;
            string driveModel = null;
            string driveFirmwareRevision = null;
            string driveType = null;
            string interfaceType = null;
            bool skipLines = false;

            var dataLines = File.ReadAllLines(dataFile.FullName);
            LOG.DebugFormat("lines: {0}", dataLines.Length);

            foreach (var dataLine in dataLines)
            {
                lineNumber++;

                if (skipLines)
                {
                    skipLines = false;
                    continue;
                }

                // Parity comes from the running line count, which includes skipped lines, so the
                // pairing survives a skip.
                bool isHardwareData = lineNumber % 2 != 0;
                try
                {
                    if (isHardwareData)
                    {
                        // Quotes and spaces are trimmed from both ends of each field, so a field
                        // written as "1" in quotes yields 1. A line with fewer than six fields
                        // throws and lands in the catch.
                        var hardwareDataLine = dataLine.Split(',').ToList().ConvertAll(str => str.Trim(new[] { '"', ' ' }));
                        index = int.Parse(hardwareDataLine[0]);
                        driveSerialNumber = hardwareDataLine[1];
                        driveModel = hardwareDataLine[2];
                        driveFirmwareRevision = hardwareDataLine[3];
                        driveType = hardwareDataLine[4];
                        interfaceType = hardwareDataLine[5];
                    }
                    else
                    {
                        var smartDataLines = dataLine.Split(';').ToList();
                        List<string> smartDataLine = null;

                        foreach (var line in smartDataLines)
                        {
                            smartDataLine = line.Split(',').ToList().ConvertAll(str => str.Trim(new[] { '"', ' ' }));
                            var smartStats = new SmartDiskAttributes();

                            smartStats.Index = index;
                            smartStats.DriveSerialNumber = driveSerialNumber;
                            smartStats.DriveModel = driveModel;
                            smartStats.DriveFirmwareRevision = driveFirmwareRevision;
                            smartStats.DriveType = driveType;

                            smartStats.AttributeID = int.Parse(smartDataLine[0]);
                            smartStats.AttributeDescription = smartDataLine[1];
                            smartStats.AttributeFlags = smartDataLine[2];
                            smartStats.AttributeDecodedFlags = smartDataLine[3];
                            // Fields 4 to 8 are hexadecimal: "64" gives 100 and "FF" gives 255. An
                            // eight-digit value with the top bit set comes back negative, e.g.
                            // "FFFFFFFF" gives -1.
                            smartStats.AttributeNormal = Convert.ToInt32(smartDataLine[4], 16);
                            smartStats.AttributeWorst = Convert.ToInt32(smartDataLine[5], 16);
                            smartStats.AttributeWarranty = Convert.ToInt32(smartDataLine[6], 16);
                            smartStats.AttributeRawHi = Convert.ToInt32(smartDataLine[7], 16);
                            smartStats.AttributeRawLo = Convert.ToInt32(smartDataLine[8], 16);
                            smartStats.AttributeStatus = smartDataLine[9];
                            smartStats.InterfaceType = interfaceType;

                            // Records built before a bad record on the same line are kept; the
                            // catch drops the bad record and the rest of its line.
                            extractedData.Add(smartStats);
                        }
                    }
                }
                catch (Exception)
                {
                    // Each bad line is logged and parsing continues. An empty attribute line also
                    // lands here, because int.Parse of an empty field throws.
                    var logEntry = "Unable to parse line output from ETD_GetSMART.exe";
                    LOG.Warn(logEntry);
                    _logManager.LogWindowsEventWarning(logEntry, WindowsEventCodes.GetSMART);
                    // A failed hardware line may leave the drive fields partly updated, so the
                    // attribute line that follows is skipped rather than tagged with the wrong
                    // drive.
                    if (isHardwareData)
                    {
                        skipLines = true;
                    }
                }
            }

            LOG.DebugFormat("extractedData: {0}", extractedData.Count);

            return extractedData;
        }

        /// <summary>
        /// Groups the records by serial number and takes the first record of each group. Only that
        /// record's drive-level fields are copied into a new object, keyed by Index. Two serial
        /// numbers that share one index make ToDictionary throw ArgumentException, which propagates
        /// out of GetData.
        /// </summary>
        private static Dictionary<int, SmartDiskAttributes> GenerateDiskDictionary(HashSet<SmartDiskAttributes> events)
        {
            return events.GroupBy(e => e.DriveSerialNumber)
                .Select(s => s.First()).ToList()
                .ConvertAll(
                e => new KeyValuePair<int, SmartDiskAttributes>(e.Index, new SmartDiskAttributes()
                {
                    DriveSerialNumber = e.DriveSerialNumber,
                    DriveType = e.DriveType,
                    DriveFirmwareRevision = e.DriveFirmwareRevision,
                    DriveModel = e.DriveModel,
                    InterfaceType = e.InterfaceType
                })).ToDictionary(pair => pair.Key, pair => pair.Value);
        }
    }
}
