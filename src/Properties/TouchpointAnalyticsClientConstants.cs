/*
 * Gathers the client's fixed names and paths: data, log, installer and executable folders,
 * registry keys chosen by operating system bitness, file and extension names, and named semaphores
 * and handles. Most paths are rebuilt on each access from the common application data folder, and
 * a few getters query the process or WMI or create a folder. A named mutex guards running-apps
 * file I/O across processes. GetWindowsRunningAppsFileIOMutex and
 * ReleaseWindowsRunningAppsFileIOMutex are meant to be called as a pair, with a lock serializing
 * this process's threads around the shared field.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using System.Windows;
using log4net;
using Microsoft.Win32;
using log4net.Core;
using System.Runtime.Remoting.Contexts;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    public class TouchpointAnalyticsClientConstants
    {
        private static ILog LOG = LogManager.GetLogger(typeof(TouchpointAnalyticsClientConstants));

        public const string APPLICATION_NAME_LONG = "IXVEVO Touchpoint Analytics Client";

        public const string INSTALLER_FOLDER = "IXVEVO Touchpoint Analytics Client Installer";
        
        public const string TM_SUITE_GUID = "{24CB35EB-F445-4061-8C3A-67D5631996C5}";
        public const string TM_UPGRADE_CODE = "{0874E0A0-E65C-4A28-9B61-BD5AE08BAABA}";

        /// <summary>
        /// On a 64-bit system, registry keys seen by 32-bit programs live under Wow6432Node;
        /// VelvitoCalmelixRegistryPath picks between these two.
        /// </summary>
        private const string REGISTRY_SUBKEY_64BITS = @"SOFTWARE\Wow6432Node\Velvito-Calmelix";
        private const string REGISTRY_SUBKEY_32BITS = @"SOFTWARE\Velvito-Calmelix";

        /// <summary>
        /// Unlike the pair above, the 64BITS policy path has no Wow6432Node and the 32BITS one
        /// does; only the 64BITS one is exposed below.
        /// </summary>
        private const string POLICY_REGISTRY_SUBKEY_64BITS = @"SOFTWARE\Policies\Velvito-Calmelix";
        private const string POLICY_REGISTRY_SUBKEY_32BITS = @"SOFTWARE\WOW6432Node\Policies\Velvito-Calmelix";

        /// <summary>
        /// Always the path without Wow6432Node, whatever the bitness.
        /// </summary>
        public static string DAAS_REGISTRY_PATH { get { return REGISTRY_SUBKEY_32BITS; } }
        public static string VelvitoCalmelixRegistryPath { get { return System.Environment.Is64BitOperatingSystem ? REGISTRY_SUBKEY_64BITS : REGISTRY_SUBKEY_32BITS; } }
        public static string VelvitoCalmelixPolicyRegPath64
        {
            get
            {
                return POLICY_REGISTRY_SUBKEY_64BITS;
            }
        }

        /// <summary>
        /// Same value as VelvitoCalmelixPolicyRegPath64, independent of bitness.
        /// </summary>
        public static string VelvitoCalmelixPolicyRegistryPath { get { return POLICY_REGISTRY_SUBKEY_64BITS; } }

        /// <summary>
        /// The MellaDor twins of the paths above: chosen by operating system bitness, and the
        /// non-Wow6432Node policy path.
        /// </summary>
        public static string MellaDorRegistryPath { get { return System.Environment.Is64BitOperatingSystem ? @"SOFTWARE\Wow6432Node\MellaDor" : @"SOFTWARE\MellaDor"; } }
        /// <summary>
        /// Fixed, not chosen by bitness, unlike MellaDorRegistryPath.
        /// </summary>
        public static string MellaDorPolicyRegistryPath { get { return @"SOFTWARE\Policies\MellaDor"; } }


        public const string ALTERNATE_SERIAL_IDENTITY = "Identity";

        private const string APPLICATION_NAME_SHORT = "IXVEVO Touchpoint Analytics";

        public const string DAAS_APPLICATION_NAME = "IXVEVO Touchpoint Manager";
        private const string DAAS_DEVICEINFO_FOLDERNAME = "DeviceInfo";
        private const string PERSISTED_DEVICE_INFO_FILEPATH = "DeviceInfo.bin";

        /// <summary>
        /// The per-user Windows Internet Settings key; ProxyServer, ProxyEnable and AutoConfigURL
        /// below are value names under it.
        /// </summary>
        private const string USER_INTERNET_SETTINGS = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";


        /// <summary>
        /// This and most paths below build on CommonDataFolderPath, so they are resolved again on
        /// every access.
        /// </summary>
        public static string HistoryFolder
        {
            get
            {
                return Path.Combine(CommonDataFolderPath, "History");
            }
        }

        public static string ProviderStateFolder
        {
            get
            {
                return Path.Combine(CommonDataFolderPath, "Provider State");
            }
        }

        /// <summary>
        /// A bare relative folder name, not combined with any root.
        /// </summary>
        public static string DefaultProviderFolder
        {
            get
            {
                return "Providers";
            }
        }

        public static string TransferInterfaceFolder
        {
            get
            {
                return Path.Combine(CommonDataFolderPath, "Transfer Interface");
            }
        }

        /// <summary>
        /// Appends the deployers string when present: with Deployers set to Lab this gives IXVEVO
        /// Touchpoint Analytics - Lab, and with null just the short name.
        /// </summary>
        public static string ApplicationName
        {
            get
            {
                return APPLICATION_NAME_SHORT + (TaInstallerUtils.Deployers != null ? " - " + TaInstallerUtils.Deployers : "");
            }
        }

        public static string ApplicationVersion
        {
            get
            {
                // Reads the product version resource of the file this class was loaded from, so it
                // follows this assembly rather than the running executable.
                return FileVersionInfo.GetVersionInfo(Assembly.GetAssembly(typeof(TouchpointAnalyticsClientConstants)).Location).ProductVersion;
            }
        }

        public static string ApplicationMajorMinorVersion
        {
            get
            {
                var fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetAssembly(typeof(TouchpointAnalyticsClientConstants)).Location);
                // Only major and minor parts are kept: FileMajorPart 4 and FileMinorPart 2 produce
                // 4.2.
                return string.Format("{0}.{1}", fileVersion.FileMajorPart, fileVersion.FileMinorPart);
            }
        }

        public static string DaaSCommonDataFolderPath
        {
            get
            {
                // Returns a file path ending in DeviceInfo.bin, inside
                // ProgramData\Velvito-Calmelix, then the DaaS application name, then DeviceInfo.
                return Path.Combine(new string[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Velvito-Calmelix", DAAS_APPLICATION_NAME, DAAS_DEVICEINFO_FOLDERNAME, PERSISTED_DEVICE_INFO_FILEPATH });
            }
        }
        /// <summary>
        /// On a default system this is C:\ProgramData\IXVEVO\IXVEVO Touchpoint Analytics Client;
        /// ProviderDataFolderPath is this same path with Provider Data appended.
        /// </summary>
        public static string CommonDataFolderPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXVEVO", APPLICATION_NAME_LONG);
            }
        }

        public static string ProviderDataFolderPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXVEVO", APPLICATION_NAME_LONG, "Provider Data");
            }
        }

        public static string UserTempFolderPath
        {
            get
            {
                // The per-user local application data Temp folder, so it differs for each account
                // running the code.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp");
            }
        }
        public static string HPTechPulseStreamLogPath
        {
            get
            {
                // Directly under the IXVEVO folder, beside the application folder rather than
                // inside it.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXVEVO", "StreamLog");
            }
        }
        public static string ApplicationLogPath
        {
            get
            {
                // Built from _ProgramDataPath, which is read once at type load, rather than from a
                // fresh GetFolderPath call; the result is the Logs folder inside the common data
                // folder.
                return Path.Combine(_ProgramDataPath, "IXVEVO", APPLICATION_NAME_LONG, "Logs");
            }
        }

        public static string HpsfPath
        {
            get
            {
                // ProgramFilesX86 resolves to the ordinary Program Files folder on a 32-bit
                // system.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Velvito-Calmelix", "IXVEVO Support Framework");
            }
        }

        public static string BaseExecutablePath
        {
            get
            {
                // The running executable's folder, as found by ProgramFilesFolder.
                return ProgramFilesFolder;
            }
        }

        public static string InstallerPath
        {
            get
            {
                // When IsTACMSINotInstalled returns true, the application folder under Program
                // Files is used. Otherwise the installer folder is used, under Program Files (x86)
                // on a 64-bit system and under Program Files on a 32-bit one.
                if (TaInstallerUtils.IsTACMSINotInstalled())
                {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "IXVEVO", APPLICATION_NAME_LONG);
                }
                else
                {
                    return Path.Combine(Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles), "IXVEVO", INSTALLER_FOLDER);
                }
            }
        }

        /// <summary>
        /// Folder of the current process's executable. Reading MainModule can throw, so the
        /// fallback asks WMI's Win32_Process for the ExecutablePath of this process id. If that
        /// yields no row, fileName stays Unknown and Path.GetDirectoryName returns an empty string.
        /// </summary>
        public static string ProgramFilesFolder
        {
            get
            {
                string fileName = "Unknown";
                try
                {
                    fileName = Process.GetCurrentProcess().MainModule.FileName;
                }
                catch (Exception)
                {
                    string processId = Process.GetCurrentProcess().Id.ToString();

                    var searcher = new ManagementObjectSearcher("SELECT ExecutablePath, ProcessID FROM Win32_Process WHERE ProcessID = " + processId);

                    foreach (var item in searcher.Get())
                    {
                        // A process id matches at most one row, so this assignment runs at most
                        // once.
                        fileName = item["ExecutablePath"].ToString();
                    }
                }
                return Path.GetDirectoryName(fileName);
            }
        }



        public static string StatusFilePath
        {
            get
            {
                return Path.Combine(CommonDataFolderPath, "status.dat");
            }
        }

        public static string ProviderExecutionsFilePath
        {
            get
            {
                return Path.Combine(CommonDataFolderPath, "providerexecutions.json");
            }
        }

        public static string ExeName
        {
            get
            {
                return "TouchpointAnalyticsClient.exe";
            }
        }
        public static string ServiceExeName
        {
            get
            {
                return "TouchpointAnalyticsClientService.exe";
            }
        }
        public static string InstallerExeName
        {
            get
            {
                return "TAInstaller.exe";
            }
        }

        public static string DateFormat
        {
            get
            {
                // Eight date digits, a literal T, then six time digits on a 24-hour clock.
                return "yyyyMMdd'T'HHmmss";
            }
        }

        public static string ProxyServer
        {
            get
            {
                return "ProxyServer";
            }
        }

        public static string ProxyEnable
        {
            get
            {
                return "ProxyEnable";
            }
        }

        public static string AutoConfigURL
        {
            get
            {
                return "AutoConfigURL";
            }
        }

        public static string UserIESettingsRegPath
        {
            get
            {
                return USER_INTERNET_SETTINGS;
            }
        }

        /// <summary>
        /// A static field rather than a const, so its value can be reassigned at run time.
        /// </summary>
        public static string LocalConfigurationName = "localconfig.json";

        /// <summary>
        /// Gives the same output as DateFormat: T is not a custom format specifier, so it is copied
        /// literally even without quotes.
        /// </summary>
        public const string TACDevicePolicyDateFormat = "yyyyMMddTHHmmss";
        /// <summary>
        /// Read and write name pairs, one pair per GPU provider; the temperature pair leaves out
        /// the word Provider.
        /// </summary>
        public const string GPU_CARD_PROVIDER_READ_SEMAPHORE = "GPUCardProviderRead";
        public const string GPU_CARD_PROVIDER_WRITE_SEMAPHORE = "GPUCardProviderWrite";
        public const string GPU_SETTINGS_PROVIDER_READ_SEMAPHORE = "GPUSettingsProviderRead";
        public const string GPU_SETTINGS_PROVIDER_WRITE_SEMAPHORE = "GPUSettingsProviderWrite";
        public const string GPU_TEMPERATURE_PROVIDER_READ_SEMAPHORE = "GPUTemperatureRead";
        public const string GPU_TEMPERATURE_PROVIDER_WRITE_SEMAPHORE = "GPUTemperatureWrite";

        public const string INTERNAL_COMMUNICATION_GROUP_NAME = "TouchpointInternalCommunicationGroup";
        public const string GPU_CLIENT_CONNECTED_STATUS_HANDLE_NAME = "GPUClientConnectedStatusHandle_{FC878B43-3CC4-4068-9BD5-59832634D9F8}";



        /// <summary>
        /// Serves both as the in-process lock object and as the system-wide mutex name.
        /// </summary>
        private static string MONITOR_GROUP_RUNNING_APPS_FILE_IO_MUTEX = "RUNNINGAPPS13550CB6159945DC93E8B80BA630E9E5";
        /// <summary>
        /// Non-null only while this process holds the named mutex, so it doubles as the ownership
        /// flag.
        /// </summary>
        private static Mutex sWindowsRunningAppsFileIOMutex = null;

        /// <summary>
        /// If the field is already set, returns at once without waiting, so a second call while the
        /// mutex is held neither blocks nor takes it twice. Otherwise it opens the existing named
        /// mutex and waits up to 15 seconds. If opening throws, for example because no process has
        /// created the mutex yet, it creates the mutex and asks for initial ownership.
        /// </summary>
        public static void GetWindowsRunningAppsFileIOMutex()
        {
            lock(MONITOR_GROUP_RUNNING_APPS_FILE_IO_MUTEX)
            { 
                 if(sWindowsRunningAppsFileIOMutex == null)
                { 
                     try
                     { 
                         sWindowsRunningAppsFileIOMutex = Mutex.OpenExisting(MONITOR_GROUP_RUNNING_APPS_FILE_IO_MUTEX);
                         // After 15 seconds the caller goes ahead without ownership; the field is
                         // cleared then, so Release has nothing to throw on and the next call waits
                         // again.
                         if (!sWindowsRunningAppsFileIOMutex.WaitOne(TimeSpan.FromSeconds(15)))
                         {
                             sWindowsRunningAppsFileIOMutex = null;
                         }
                     }
                     catch(Exception)
                     { 
                        sWindowsRunningAppsFileIOMutex = new Mutex(true, MONITOR_GROUP_RUNNING_APPS_FILE_IO_MUTEX);
                     }
                 }
             }
        }  
            
         // release the monitor group running apps I/O mutex  
         
        public static void ReleaseWindowsRunningAppsFileIOMutex()
        {
            lock(MONITOR_GROUP_RUNNING_APPS_FILE_IO_MUTEX)
            { 
                 try
                 { 
                     if(sWindowsRunningAppsFileIOMutex != null)
                     { 
                        // ReleaseMutex throws if this thread does not own the mutex, i.e. when a
                        // thread other than the owner calls it. In that case the catch returns with
                        // the field still set, for the owner's own release.
                        sWindowsRunningAppsFileIOMutex.ReleaseMutex();
                     }
                     sWindowsRunningAppsFileIOMutex = null;
                 }
                 catch(Exception)
                 { 
                    return;
                }
            }
        }
        
        public static string MONITOR_DATA_FOLDER
        {
            get
            {
                // Ends with a backslash so the folders below can be appended by plain
                // concatenation, giving for example ...\Monitor Data\Monitor-Sample\.
                return CommonDataFolderPath + @"\Monitor Data\";
            }
        }

        public static string MONITOR_HISTORY_FOLDER
        {
            get
            {
                // A sibling of Monitor Data, not a folder inside it.
                return CommonDataFolderPath + @"\Monitor-History\";
            }
        }
        public static string SAMPLE_PACKET_FOLDER
        {
            get
            {
                return MONITOR_DATA_FOLDER + @"Monitor-Sample\";
            }
        }

        public static string AGGREGATIONS_FOLDER
        {
            get
            {
                return MONITOR_DATA_FOLDER + @"Monitor-Aggregations\";
            }
        }

        public static string SAMPLE_TESTING_FOLDER
        {
            get
            {
                return MONITOR_DATA_FOLDER + @"Monitor-Testing\";
            }
        }

        public static string SAMPLE_FILE_NAME
        {
            get
            {
                return "samples.dat";
            }
        }

        public static string AGGREGATIONS_EXTENSION
        {
            get
            {
                return ".agg";
            }
        }

        public static string TESTING_EXTENSION
        {
            get
            {
                return ".testing";
            }

        }

        public static string SCHEDULED_EXTENSION
        {
            get
            {
                return ".sch";
            }
        }

        public static string MONITORS_IMPL_FOLDER
        {
            get
            {
                return "Monitor";
            }
        }

        public static string MONITORS_IMPL_EXTENSION
        {
            get
            {
                return ".dll";
            }
        }

        public static string BIN_FOLDER
        {
            get
            {
                return "bin";
            }
        }

        public static string DEBUG_FOLDER
        {
            get
            {
                return "Debug";
            }
        }

        public static string RELEASE_FOLDER
        {
            get
            {
                return "Release";
            }
        }

        public static string MonitorGroupV2CacheLocation
        {
            get
            {
                // Two levels deep: MonitorV2\Cache under the common data folder.
                return Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "MonitorV2", "Cache");
            }
        }

        public static string MRUFolderPath
        {
            get
            {
                // Plain concatenation is used because _MRUFolderPath starts with a backslash;
                // Path.Combine would treat it as rooted and drop the ProgramData part.
                string mruFolderPath = string.Format(_ProgramDataPath + _MRUFolderPath);
                // Creates the folder when it is missing, so reading this property can write to
                // disk.
                if (!FileSystemUtils.DirectoryExist(mruFolderPath))
                {
                    FileSystemUtils.CreateDirectory(mruFolderPath);
                }
                return mruFolderPath;
            }
        }
        /// <summary>
        /// Read once at type load; ApplicationLogPath and MRUFolderPath use this cached value.
        /// </summary>
        private static string _ProgramDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private static string _MRUFolderPath = @"\IXVEVO\IXVEVO Touchpoint Analytics Client\MRU";
        public static string ConsentConfigurationMRUFile
        {
            get
            {
                return _ConsentConfigurationMRUFile;
            }
        }

        public static string TAConfigurationMRUFile
        {
            get
            {
                return _TAConfigurationMRUFile;
            }
        }

        public static string TAConfigFromValidEnvironmentMRU
        {
            get
            {
                return _TAConfigFromValidEnvironmentMRU;
            }
        }

        public static string TAConfigFromProdMRU
        {
            get
            {
                return _TAConfigFromProdMRU;
            }
        }

        public static string TAConfigFromInvalidEnvironmentMRU
        {
            get
            {
                return _TAConfigFromInvalidEnvironmentMRU;
            }
        }

        public static string TAConfigFromLocationViaConfiguration
        {
            get
            {
                return _TAConfigFromLocationViaConfiguration;
            }
        }

        public static string CompressPayloadMRU
        {
            get
            {
                return _CompressPayloadMRU;
            }
        }

        public static string DefaultPayloadMRU
        {
            get
            {
                return _DefaultPayloadMRU;
            }
        }

        /// <summary>
        /// Bare file names, not paths; the last two carry no extension.
        /// </summary>
        private static string _ConsentConfigurationMRUFile = "cccConsentMru.xml";
        private static string _TAConfigurationMRUFile = "taConfigFileMRU.xml";
        private static string _TAConfigFromValidEnvironmentMRU = "taConfigFromValidEnvironmentMRU.xml";
        private static string _TAConfigFromProdMRU = "taConfigFromProdMRU.xml";
        private static string _TAConfigFromInvalidEnvironmentMRU = "taConfigFromInvalidEnvironmentMRU.xml";
        private static string _TAConfigFromLocationViaConfiguration = "taConfigFromLocationViaConfigurationMRU.xml";
        private static string _CompressPayloadMRU = "CompressPayloadMRU";
        private static string _DefaultPayloadMRU = "DefaultPayloadMRU";

        public static string DriverCrashDataFolder
        {
            get
            {
                // The same Provider Data folder that ProviderDataFolderPath gives, with
                // DriverCrash appended.
                return string.Format(@"{0}\Provider Data\{1}", CommonDataFolderPath, "DriverCrash");
            }
        }

        public static string DeviceOnlineXMLFolder
        {
            get
            {
                // Sits beside DriverCrash inside Provider Data.
                return string.Format(@"{0}\Provider Data\{1}", CommonDataFolderPath, "DeviceOnlineTime");
            }
        }

       
    }
}
