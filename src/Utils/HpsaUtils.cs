/*
 * Finds an assembly in the Windows GAC_MSIL folder by reflection, creates its AppUpdates type and
 * invokes that object's methods by name, but only when a Version value exists under the registry
 * key chosen by OS bitness. The single instance is built by the static initializer. Its
 * constructor starts a background loader thread and waits at most 100 ms for it, so `_initialized`
 * may still be false when `Instance` is first read. Until the loader sets the flag, `GetType`,
 * `ExecuteMethods` and `GetAllDevices` return null. The static registry helpers read the version
 * string on every call and compare its major and minor parts.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
	public class HpsaUtils
	{
		private static readonly ILog LOG = LogManager.GetLogger(typeof(HpsaUtils));
		/// <summary>
		/// Wrapper that writes Windows event log entries tagged with a `WindowsEventCodes` value,
		/// used alongside the log4net logger on each failure.
		/// </summary>
		private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(HpsaUtils));
		/// <summary>
		/// Written only by the loader thread, and read by callers only after `_initialized` is
		/// true.
		/// </summary>
		private object appUpdatesInstance;
		private Assembly assembly;
		private static readonly HpsaUtils instance = new HpsaUtils();
		/// <summary>
		/// Volatile so a flag set on the loader thread is seen by callers on other threads; it is
		/// assigned after `assembly` and `appUpdatesInstance`, so true means both are ready.
		/// </summary>
		private volatile bool _initialized;
		private const string HPSA_64BITS = "SOFTWARE\\Wow6432Node\\MellaDor\\HPActiveSupport";
		private const string HPSA_DEFAULT = "SOFTWARE\\MellaDor\\HPActiveSupport";
		/// <summary>
		/// Picks the Wow6432Node path on a 64-bit OS and the plain path otherwise; `HpsaVersion`
		/// reads this on each call.
		/// </summary>
		private static string HPSA_REG
		{
			get
			{
				/*
				 * 
				 * We're reading the assembly in a Thread with a join of 100ms max. The reason is that it's slow to initialize, and in case of Asset discovery it will stall the discovery every single time
				 * Given this, the object references may not be instantiated in case the object is to be used right after getting the instance of the object itself. We must take that in consideration
				 *
				 */

				return Environment.Is64BitOperatingSystem ? HPSA_64BITS : HPSA_DEFAULT;
			}
		}

		private string HpsaUtilsName => "HpsaUtils";

		private HpsaUtils()
		{
			try
			{
				if (HpsaInstalled)
				{
					var thread = new Thread(() => {
						try
						{
							// If no version folder exists this gets null, and the `FullName`
							// access throws into the catch below, leaving `_initialized` false.
							FileInfo fileInfo = FindAssemblyFile("IXVEVO.SupportAssistant");
							assembly = Assembly.LoadFile(fileInfo.FullName);
							Type type = assembly.GetType("IXVEVO.SupportAssistant.AppUpdates");
							appUpdatesInstance = Activator.CreateInstance(type);
							// Set last, so readers never see the flag before the loaded instance.
							_initialized = true;
						}
						catch (Exception exception)
						{
							LOG.Error("Unable to load IXVEVO.SupportAssistant assembly", exception);
						}
					})
					{
						// A background thread does not keep the process alive if loading is still
						// running at shutdown.
						IsBackground = true
					};
					thread.Start();
					// Returns after 100 ms even if loading is unfinished; the thread keeps running
					// and may set `_initialized` later.
					thread.Join(100);
				}
			}
			catch (Exception e)
			{
				string message = "Unable to load IXVEVO.SupportAssistant assembly " + e.Message;
				LOG.Error(message);
				_logManager.LogWindowsEventError(message, WindowsEventCodes.HpsaAssembly);
			}
		}

		/// <summary>
		/// Builds `%windir%\assembly\GAC_MSIL\&lt;name&gt;` and returns the first file in the first
		/// version subfolder listed, or null when there are none. `GetDirectories` throws if the
		/// folder is missing, and indexing throws if that subfolder has no files.
		/// </summary>
		private FileInfo FindAssemblyFile(string assemblyName)
		{
			DirectoryInfo assemblyFolder = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "assembly", "GAC_MSIL", assemblyName));
			DirectoryInfo[] versionFolders = assemblyFolder.GetDirectories();
			for (int counter = 0; counter < versionFolders.Length; counter++)
			{
				return versionFolders[counter].GetFiles()[0];
			}
			return null;
		}

		public static HpsaUtils Instance
		{
			get
			{
				return instance;
			}
		}

		public Type GetType(string objectNamespace)
		{
			// Returns null until the background load has finished.
			if (!_initialized) { return null; }
			return assembly.GetType(objectNamespace);
		}

		/// <summary>
		/// Invokes each named public method on the loaded instance with the same two arguments,
		/// `Titles` and `DeviceId`, and concatenates their enumerable results. A missing method or
		/// a failed call is logged and skipped, so the list can be partial or empty. It returns
		/// null only when not initialized.
		/// </summary>
		public List<object> ExecuteMethods(string[] methodsNames, string Titles = null, string DeviceId = null)
		{
			if (!_initialized) { return null; }
			MethodInfo methodInfo;
			IEnumerable<object> results;
			List<object> resultsList = new List<object>();
			object[] passedParameters = { Titles, DeviceId };
			foreach (string methodName in methodsNames)
			{
				try
				{
					methodInfo = appUpdatesInstance.GetType().GetMethod(methodName);
					if (methodInfo == null)
					{
						string message = string.Format("Unable to find {0} method", methodName);
						LOG.Error(message);
						_logManager.LogWindowsEventError(message, WindowsEventCodes.HpsaMethodNotFound);
						continue;
					}
					// The invoked method must take exactly these two parameters and return
					// something castable to `IEnumerable<object>`; a null result makes `AddRange`
					// throw, and that is caught below.
					results = (IEnumerable<object>)methodInfo.Invoke(appUpdatesInstance, passedParameters);
					resultsList.AddRange(results);
				}
				catch (Exception e)
				{
					string message = string.Format("Error executing HPSA {0} method: {1}", methodName, e);
					LOG.Error(message);
					_logManager.LogWindowsEventError(message, WindowsEventCodes.HpsaUpdates_Search);
				}
			}
			return resultsList;
		}

		/// <summary>
		/// Returns null before initialization and an empty list when the method is missing or
		/// throws; otherwise it returns whatever the parameterless call yields.
		/// </summary>
		public IEnumerable<object> GetAllDevices()
		{
			if (!_initialized) { return null; }
			try
			{
				MethodInfo methodInfo = appUpdatesInstance.GetType().GetMethod("GetDevicesList");
				if (methodInfo == null)
				{
					string message = "Unable to find GetDevicesList method";
					LOG.Error(message);
					_logManager.LogWindowsEventError(message, WindowsEventCodes.HpsaMethodNotFound);
					return new List<object>();
				}
				return (IEnumerable<object>)methodInfo.Invoke(appUpdatesInstance, new object[] { });
			}
			catch (Exception e)
			{
				string message = string.Format("Error executing HPSA GetDevicesList method: {0}", e.Message);
				LOG.Error(message);
				_logManager.LogWindowsEventError(message, WindowsEventCodes.HpsaUpdates_Search);
				return new List<object>();
			}
		}

		/// <summary>
		/// Throws when `property` is not a public property of `type`; a null value becomes an empty
		/// string.
		/// </summary>
		public static string GetProperty(Type type, string property, object obj)
		{
			var value = type.GetProperty(property).GetValue(obj, null);
			return value == null ? "" : value.ToString();
		}

		public static bool HpsaInstalled
		{
			get
			{
				// Reads the registry on every access; there is no cached result.
				return !string.IsNullOrEmpty(HpsaVersion);
			}
		}

		/// <summary>
		/// Returns null when the key is absent or the Version value is null or empty; the string
		/// cast throws if the value is stored as another type.
		/// </summary>
		public static string HpsaVersion
		{
			get
			{
				var installationKey = Registry.LocalMachine;
				using (var productKey = installationKey.OpenSubKey(HPSA_REG))
				{
					if (productKey == null)
					{
						return null;
					}
					string version = (string)productKey.GetValue("Version");
					if (string.IsNullOrEmpty(version))
					{
						return null;
					}
					return version;
				}
			}
		}

		/// <summary>
		/// For Version "3.2.1", (3, 1) gives 3 == 3 and 2 &gt;= 1, so true, while (4, 0) gives
		/// false. Fewer than two dot-separated parts throws `IndexOutOfRangeException`, and
		/// non-numeric parts make `int.Parse` throw.
		/// </summary>
		public static bool HPSAVersionBiggerOrEqualThan(int version, int subversion)
		{
			string hpsaVersion = HpsaVersion;
			if (hpsaVersion == null)
			{
				return false;
			}
			string[] versionsInfo = hpsaVersion.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
			int major = int.Parse(versionsInfo[0]);
			int minor = int.Parse(versionsInfo[1]);
			return major > version || (major == version && minor >= subversion);
		}
	}
}
