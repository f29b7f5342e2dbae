/*
 * Finds the on-disk path of five native libraries by name. Each public property calls a private
 * builder that lists candidate paths in priority order. The fixed locations come first, taken from
 * the system or Program Files folder, followed by extra paths read from the configuration file
 * under a per-library key. SearchDll returns the first candidate that exists, or an empty string
 * when none does. Nothing is cached, so every property read repeats the file checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    public class GraphicsDllHelper
    {
        /// <summary>
        /// Handled like PlatformID.Unix in GetAtiaDllPath, where it selects the .so file name.
        /// </summary>
        private const PlatformID LegacyMonoUnixPlatform = (PlatformID)128;

        public static string DxgiPath
        {
            get { return GetDxgiPath(); }
        }

        public static string NvapiPath
        {
            get { return GetNvapiPath(); }
        }

        public static string NvmlPath
        {
            get { return GetNvmlPath(); }
        }

        public static string AtiaDllXXDllPath
        {
            get { return GetAtiaDllXXDllPath(); }
        }

        public static string AtiaDllXYDllPath
        {
            get { return GetAtiaDllXYDllPath(); }
        }

        private static string GetDxgiPath()
        {
            const string dllName = "dxgi";
            var systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // The system-folder copy is tried before any configured path, so a configured location
            // only wins when the system copy is absent.
            var dllPaths = new List<string> { Path.Combine(systemFolder, $"{dllName}.dll") ?? "" };
            dllPaths.AddRange(FallbackDllPaths(dllName));
            return SearchDll(dllPaths);
        }

        private static string GetNvapiPath()
        {
            const string dllName = "nvapi";
            // Only the bitness-matched file in the system folder is tried before the configured
            // fallbacks.
            var dllPaths = new List<string>{ GetNvapiDllVersion()};
            dllPaths.AddRange(FallbackDllPaths(dllName));
            return SearchDll(dllPaths);
        }

        private static string GetNvmlPath()
        { 
            const string dllName = "nvml";
            var programFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Priority is Program Files\NVIDIA Corporation\NVSMI\nvml.dll, then nvml.dll in the
            // system folder, then configured paths.
            var dllPaths = new List<string> { Path.Combine(programFilesFolder, "NVIDIA Corporation", "NVSMI", $"{dllName}.dll") };
            var systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
            dllPaths.Add(Path.Combine(systemFolder, $"{dllName}.dll"));
            dllPaths.AddRange(FallbackDllPaths(dllName));
            return SearchDll(dllPaths);
        }

        private static string GetAtiaDllXYDllPath()
        {
            const string dllName = "atiadlxy";
            var atiadllxyDll = GetAtiaDllPath(dllName);
            var dllPaths = new List<string> { atiadllxyDll };
            dllPaths.AddRange(FallbackDllPaths(dllName));
            return SearchDll(dllPaths);
        }

        private static string GetAtiaDllXXDllPath()
        {
            const string dllName = "atiadlxx";
            var atiadllxxDll = GetAtiaDllPath(dllName);
            var dllPaths = new List<string> { atiadllxxDll };
            dllPaths.AddRange(FallbackDllPaths(dllName));
            return SearchDll(dllPaths);
        }

        private static string GetAtiaDllPath(string name)
        {
            var dllPath = Environment.GetFolderPath(Environment.SpecialFolder.System) ?? "";
            // Example: name "atiadlxx" yields <system folder>/atiadlxx.so on Unix or the legacy
            // platform value, and <system folder>\atiadlxx.dll on every other platform.
            switch (Environment.OSVersion.Platform)
            {
                case LegacyMonoUnixPlatform:
                case PlatformID.Unix:
                    dllPath = Path.Combine(dllPath, name + ".so");
                    break;
                default:
                    dllPath = Path.Combine(dllPath, name + ".dll");
                    break;
            }
            return dllPath;
        }

        private static string GetNvapiDllVersion()
        {
            var systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System) ?? "";
            // IntPtr.Size is 4 in a 32-bit process, which gets nvapi.dll; any other size, such as
            // 8 in a 64-bit process, gets nvapi64.dll.
            return IntPtr.Size == 4 ? Path.Combine(systemFolder, "nvapi.dll") : Path.Combine(systemFolder, "nvapi64.dll");
        }

        private static List<string> FallbackDllPaths(string dllName)
        {
            // For "nvml" the key is GraphicsInfoProcss.AdditionalPathsexited.nvml. A null list
            // from the configuration becomes an empty list so the callers' AddRange does not
            // throw.
            var configKey = $"GraphicsInfoProcss.AdditionalPathsexited.{dllName}";
            var additionalDllPaths = TaConfigurationFile.Instance.ReadList<string>(configKey);
            return additionalDllPaths ?? new List<string>();
        }

        private static string SearchDll(List<string> dllPaths)
        {
            // The first path File.Exists confirms wins. An exception on one candidate is swallowed
            // and the next one is tried.
            foreach (var dllPath in dllPaths)
            {
                try
                {
                    if (File.Exists(dllPath))
                        return dllPath;
                }
                catch (Exception)
                {
                }
            }
            return "";
        }

    }
}
