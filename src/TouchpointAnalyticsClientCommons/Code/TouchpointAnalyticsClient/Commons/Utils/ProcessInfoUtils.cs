using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using log4net;
using System.Xml;
using System.Xml.Serialization;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;


namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
	/// <summary>
	/// Runs the signed ProcInfo.exe helper and reads its XML output file; each query type has its
	/// own lock, so different queries may overlap, but the same one never runs twice at once.
	/// </summary>
	public class ProcessInfoUtils
	{
		/// <summary>
		/// Gates the event-log entry so only the first Process-class failure per process lifetime
		/// is written there; later ones are only logged.
		/// </summary>
		private static bool ReportNextProcInfoFailure = true;
		private static readonly ILog LOG = LogManager.GetLogger(typeof(ProcessInfoUtils));
		private const string WINRUNNING_TIME_CMD_ARGS_FORMAT = "--time \"{0}\" 100";
		private const string WINSTOREAPPS_DATA_CMD_ARGS_FORMAT = "--winstoreapp \"{0}\" 100 \"{1}\"";
		private const string PROCMON_TIME_CMD_ARGS_FORMAT = "--procmon \"{0}\" 150";
		private const string TOUCHPOINT_PROCESSINFO_EXE_NAME = "ProcInfo.exe";

		private static object sEnsureSingleExecutionProcMon = new object();
		private static object sEnsureSingleExecutionWinRuntime = new object();
		private static object sEnsureSingleExecutionWinStoreApps = new object();

		/// <summary>
		/// One hour in milliseconds; every wait for the helper is capped by this.
		/// </summary>
		private static int TOTAL_WAIT_TIME = 3600000;
		/// <summary>
		/// Distinct extension lets DeleteTempFiles sweep leftovers from earlier runs without
		/// touching other files in the folder.
		/// </summary>
		public const string TEMP_FILE_EXTENSION = ".prc.tmp.del";

		internal static string ProviderName { get { return typeof(ProcessInfoUtils).Name.Replace("Provider", string.Empty); } }

		private static string TOUCHPOINT_PROCESSINFO_EXE { get { return FileSystemUtils.BaseProviderDataSourcePath + "\\Provider Data Sources\\ProcInfo\\ProcInfo.exe"; } }

		private static void DeleteTempFiles(string tempDir)
		{
			try {
				var files = System.IO.Directory.GetFiles(tempDir, "*" + TEMP_FILE_EXTENSION);
				if (files != null) {
					foreach (var item in files) {
						try {
							File.Delete(item);
						}
						catch(Exception ex) {
							LOG.Error("Failed to delete " + item + " with exception " + ex.Message);
						}
					}
				}
			}
			catch(Exception ex) {
				LOG.Error("Failed to get files in " + tempDir + " with error " + ex.Message);
			}
		}

		private static T DeserializeFile<T>(string filePath) where T : class
		{
			try
			{
				XmlSerializer ser = new XmlSerializer(typeof(T));
				// DTD processing off and no resolver, so the helper's output cannot pull in
				// external entities.
				using (TextReader reader = new StreamReader(filePath))
				using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
				{
					return ser.Deserialize(xmlReader) as T;
				}
			}
			catch (Exception ex)
			{
				LOG.Error("Failed to deserialize file " + filePath + ". Error " + ex.Message);
				// Returns null on any read or parse failure, including a missing output file.
				return default(T);
			}
		}

		/// <summary>
		/// Returns true only when the helper started (or exited with code 0 on the fallback path);
		/// the output file can still be absent.
		/// </summary>
		private static bool ExecuteCommand(string args, string outFile, bool isAsUser = false)
		{
			bool ret = false;
			try
			{
				// An unsigned or missing helper is never started, and the method returns false.
				if (ExecutableIsSigned(TOUCHPOINT_PROCESSINFO_EXE))
				{
					InteractiveProcess.PROC_INFO procInfo;
					if (isAsUser)
					{
						ret = InteractiveProcess.StartProcessAsUser(TOUCHPOINT_PROCESSINFO_EXE, args, out procInfo);
						LOG.Debug(string.Format("Result of execute file {0} using interactive -as user Process is {1}", TOUCHPOINT_PROCESSINFO_EXE, ret));
					}
					else
					{
						ret = InteractiveProcess.StartProcessAndBypassUAC(TOUCHPOINT_PROCESSINFO_EXE, args, out procInfo);
						LOG.Debug(string.Format("Result of execute file {0} using interactive -as System Process is {1}", TOUCHPOINT_PROCESSINFO_EXE, ret));
					}

					// When the interactive launch fails, the helper is started directly under the
					// current account and its exit code decides the result.
					if (!ret)
					{
						LOG.Error(string.Format("Failed of execute file {0} using interactive Process is {1}", TOUCHPOINT_PROCESSINFO_EXE, ret));
						Process helperProcess = new Process();
						helperProcess.StartInfo.FileName = TOUCHPOINT_PROCESSINFO_EXE;
						helperProcess.StartInfo.Arguments = args;
						helperProcess.Start();
						// If the helper is still running after the hour, reading ExitCode throws;
						// the outer catch then returns false.
						helperProcess.WaitForExit(TOTAL_WAIT_TIME);
						ret = (helperProcess.ExitCode == 0);
						if (!ret)
						{
							LOG.Error(string.Format("Failed to execute file {0} using Process Class. Error code {1}", TOUCHPOINT_PROCESSINFO_EXE, helperProcess.ExitCode));
							if (ReportNextProcInfoFailure)
							{
								ReportNextProcInfoFailure = false;
								EventLogUtils.WriteEntryInEvents(string.Format("Failed to execute ProcInfo.exe, Exit code = {0}, Parameters = {1}",
								helperProcess.ExitCode, args), EventLogEntryType.Information, WindowsEventCodes.ETD_GetSmartExeStartFailed, ProviderName, EventLogEntryType.Error);
							}
						}
						LOG.Debug(string.Format("Executed {0} using Process Class. Error code {1}", TOUCHPOINT_PROCESSINFO_EXE, helperProcess.ExitCode));
					}
					else
					{
						try
						{
							// GetProcessById throws if the helper already exited; the catch then
							// polls for the output file.
							Process helperProcess = Process.GetProcessById((int)procInfo.dwProcessId);
							helperProcess.WaitForExit(TOTAL_WAIT_TIME);
						}
						catch (Exception ex)
						{
							LOG.Error(string.Format("Failed to wait for process with id {0}. Error {1}", procInfo.dwProcessId, ex.Message));
							try
							{
								int i = 0;
								while (true)
								{
									++i;
									// Polls every 100 ms up to TOTAL_WAIT_TIME / 100 = 36000
									// tries, about one hour, stopping early once the output file
									// appears.
									if (File.Exists(outFile) || (i > TOTAL_WAIT_TIME / 100))
									{
										break;
									}
									Thread.Sleep(100);
								}
							}
							catch (Exception)
							{

							}
						}
					}
				}
				return ret;
			}
			catch (Exception exc)
			{
				LOG.Error("Executed " + TOUCHPOINT_PROCESSINFO_EXE + " using Process Class. Exception code " + exc.Message);
			}
			return ret;
		}

		private static bool ExecutableIsSigned(string filePath)
		{
			bool ret = false;
			string msg = string.Empty;
			if (string.IsNullOrEmpty(filePath))
			{
				msg = string.Format("ProcInfo.exe file path is Empty or Null");
				LOG.Warn(msg);
				EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information, WindowsEventCodes.ProcessInfo,
					WindowsEventCodes.ProcessInfo.ToString(), EventLogEntryType.Error);
			}
			else
			{
				FileInfo fileInfo = new FileInfo(filePath);
				if (fileInfo.Exists)
				{
					ret = SecurityUtils.VerifyFileSignature(fileInfo, "ltIeoabx6sZpCYtMVqVijvLX1V5z13IUSHfe0f+k9Ugu4Oe831hjLbAgZytxD/QcC6VXJRphRf8TaXgeKUMHKQ==");
					if (!ret)
					{
						msg = string.Format("[" + fileInfo.Name + "] is not Signned found at [" + fileInfo.FullName + "].");
						LOG.Warn(msg);
						EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information, WindowsEventCodes.ProcessInfo,
							WindowsEventCodes.ProcessInfo.ToString(), EventLogEntryType.Error);
					}
					else
					{
						msg = string.Format("{0} is Signned Successfully found at \"{1}\".", fileInfo.Name, fileInfo.DirectoryName);
						LOG.Info(msg);
					}
				}
				else
				{
					msg = string.Format("ProcInfo.exe file no found at path " + filePath + ".");
					LOG.Warn(msg);
					EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information, WindowsEventCodes.ProcessInfo,
						WindowsEventCodes.ProcessInfo.ToString(), EventLogEntryType.Error);
				}
			}

			return ret;
		}

		public static ProcessInfoList<AppRunningTimeData> GetWinRunningTimeResult(string tempDir)
		{
			using (var singleExecutionLock = new TryLock(sEnsureSingleExecutionWinRuntime))
			{
				if (!singleExecutionLock.HasLock)
				{
					LOG.Warn("Cannot get the lock for WinRunningTime ProcInfo execution");
					return null;
				}

				try {
					DirectoryInfo tempDirInfo = new DirectoryInfo(tempDir);
					if (tempDirInfo != null) {
						if (!tempDirInfo.Exists) {
							tempDirInfo.Create();
						}
					}
				}
				catch(Exception exc) {
					LOG.Error("Failed to create direction " + tempDir + " with error " + exc.Message);
				}

				string outFile = Path.Combine(tempDir, Guid.NewGuid().ToString() + TEMP_FILE_EXTENSION);

				// The output path is passed quoted inside the arguments, so a temp dir with spaces
				// still parses.
				if (ExecuteCommand(string.Format(WINRUNNING_TIME_CMD_ARGS_FORMAT, outFile), outFile)) {
					ProcessInfoList<AppRunningTimeData> data = DeserializeFile<ProcessInfoList<AppRunningTimeData>>(outFile);
					try {
						File.Delete(outFile);
						// Also removes temp files left by runs that failed before their own
						// delete.
						DeleteTempFiles(tempDir);
					}
					catch(Exception ex) {
						LOG.Error("Failed to delete temp file " + outFile + " with error " + ex.Message);
					}
					if (data != null) {
						if (data.Attributes != null) {
							foreach (var attribute in data.Attributes) {
								LOG.Debug("Obtained attribute " + attribute);
							}
						}
					}
					return data;
				}

				
				return null;
			}

		}

		public static ProcessInfoList<ResourceUsageInfoData> GetProcmonResult(string tempDir)
		{
			using (var singleExecutionLock = new TryLock(sEnsureSingleExecutionProcMon))
			{
				if (!singleExecutionLock.HasLock)
				{
					LOG.Warn("Cannot get the lock for ProcMon ProcInfo execution");
					return null;
				}

				// Minutes from config, then multiplied by 60: the default 43200 min becomes
				// 2592000 s. A negative value disables the cache arguments below.
				int pinfoexpiry = 43200; // 30 days in minutes default value
				string cacheProcesses = null;
				try
				{
					pinfoexpiry = TaConfigurationFile.Instance.ReadInt("tools.procInfo.procMon.cacheExpiry") ?? pinfoexpiry;
					pinfoexpiry *= 60; // convert to seconds
					cacheProcesses = TaConfigurationFile.Instance.ReadString("tools.procInfo.procMon.cacheProcesses");
				}
				catch
				{ }

				try
				{
					DirectoryInfo tempDirInfo = new DirectoryInfo(tempDir);
					if (tempDirInfo != null)
					{
						if (!tempDirInfo.Exists)
						{
							tempDirInfo.Create();
						}
					}
				}
				catch(Exception exc)
				{
					LOG.Error("Failed to create direction " + tempDir + " with error " + exc.Message);
				}

				string outFile = Path.Combine(tempDir, Guid.NewGuid().ToString() + TEMP_FILE_EXTENSION);
				string args = string.Format(PROCMON_TIME_CMD_ARGS_FORMAT, outFile);
				if (pinfoexpiry >= 0)
				{
					string pinfoPath = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "pinfo.dat");
					// Adds the cache file path and expiry in seconds, for example ... 150
					// "<folder>\pinfo.dat" 2592000 followed by any configured process list.
					args = string.Format("{0} \"{1}\" {2}", args, pinfoPath, pinfoexpiry);
					if (!string.IsNullOrEmpty(cacheProcesses))
						args = args + " " + cacheProcesses;
					try
					{
						DirectoryInfo dataDirInfo = new DirectoryInfo(TouchpointAnalyticsClientConstants.CommonDataFolderPath);
						if (!dataDirInfo.Exists)
						{
							dataDirInfo.Create();
						}
					}
					catch (Exception exc)
					{
						LOG.Error("Failed to create directory " + TouchpointAnalyticsClientConstants.CommonDataFolderPath + " with error " + exc.Message);
					}
				}

				if (ExecuteCommand(args, outFile))
				{
					ProcessInfoList<ResourceUsageInfoData> data = DeserializeFile<ProcessInfoList<ResourceUsageInfoData>>(outFile);
					try {
						File.Delete(outFile);
						DeleteTempFiles(tempDir);
					}
					catch (Exception ex) {
						LOG.Error("Failed to delete temp file " + outFile + " with error " + ex.Message);
					}
					if (data != null)
					{
						if (data.Attributes != null)
						{
							foreach (var attribute in data.Attributes)
							{
								LOG.Debug("Obtained attribute " + attribute);
							}
						}
					}

					return data;
				}


				return null;
			}
		}

		public static List<WinStoreAppsInstallData> GetWinStoreAppInfo(string tempDir,
			string inputFilePath, bool isAsUser
		) {
			using (var singleExecutionLock = new TryLock(sEnsureSingleExecutionWinStoreApps))
			{
				if (!singleExecutionLock.HasLock)
				{
					LOG.Warn("Cannot get the lock for WinStoreAppInfo ProcInfo execution");
					return null;
				}

				// Unlike the other queries, this does not create tempDir and does not sweep older
				// temp files.
				string outFile = Path.Combine(tempDir,
					Guid.NewGuid().ToString() + TEMP_FILE_EXTENSION);

				try
				{
					if (ExecuteCommand(string.Format
							(WINSTOREAPPS_DATA_CMD_ARGS_FORMAT, outFile, inputFilePath),
							outFile, isAsUser))
					{
						List<WinStoreAppsInstallData> data =
								DeserializeFile<List<WinStoreAppsInstallData>>(outFile);
						if (File.Exists(outFile))
						{
							try
							{
								File.Delete(outFile);
							}
							catch (Exception exc)
							{
								LOG.Error("Failed to delete " + outFile + " with error " + exc.Message);
							}
						}

						return data;
					}
				}
				catch (Exception exc)
				{
					LOG.Error("Failed to deserialize the temp file " + outFile + " with error " + exc.Message);
				}
				return null;
			}
		}
	}
}
