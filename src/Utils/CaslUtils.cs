/*
 * Wraps a COM component that is loaded by reflection and exposes typed Get, Set and Execute calls
 * against it. The static constructor picks the interop DLL from the newer or older shared folder
 * and checks its signature. It then creates one command object and caches the supported command
 * names; _initialized is set only when all of this succeeds. Each public call takes _mutexLock,
 * stops when CASL is uninitialized or the name is not in the matching list, and invokes the method
 * by reflection. COM HRESULTs become text from CASL_ERROR_CODES, and failures are logged to
 * log4net and the Windows event log and surface as default(T) or a plain return rather than as
 * exceptions.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class CaslUtils
    {
        /// <summary>
        /// Path of CaslVer.exe in the same folder family as the chosen interop DLL; stays null when
        /// neither DLL exists.
        /// </summary>
        private static string CASL_VER_EXE_PATH;

        private static string CASL_INTEROP_LOCATION;
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CaslUtils));
        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(CaslUtils));
        #region CASL dictionaries
        /// <summary>
        /// Filled once by the static constructor. The Get list is matched ignoring case and
        /// surrounding spaces, while the Set and Execute lists are matched exactly through
        /// List.Contains.
        /// </summary>
        private static List<string> _supportedGetCommands = new List<string>();
        private static List<string> _supportedSetCommands = new List<string>();
        private static List<string> _supportedExecuteCommands = new List<string>();
        /// <summary>
        /// Every Get, Set and Execute call locks on this object, so only one thread at a time uses
        /// the shared _caslCommand instance.
        /// </summary>
        private static object _mutexLock = new object();
        private static Assembly _caslAssembly;
        private static Type _caslCommandType;
        /// <summary>
        /// The single instance of hputilsLib.CaslCommandClass, created through Activator and shared
        /// by all calls.
        /// </summary>
        private static object _caslCommand;
        /// <summary>
        /// Becomes true only after the assembly is loaded, the instance is created and all three
        /// command lists are read. A failed signature check, a missing DLL or any exception leaves
        /// it false.
        /// </summary>
        private static bool _initialized = false;

        /// <summary>
        /// CASL ERROR CODES
        /// As long that all those error values must be translated to string...
        /// </summary>
        private static Dictionary<uint, string> CASL_ERROR_CODES = new Dictionary<uint, string>()
        {
            { 0x00, "Method successful" },
            { 0x80000001, "Return value from BIOS indicating that data is pending." },
            { 0x80000002, "Return value from BIOS indicating an invalid signature." },
            { 0x80000003, "Return value from BIOS indicating an invalid command value." },
            { 0x80000004, "Return value from BIOS indicating an invalid command type." },
            { 0x80000005, "Return value from BIOS indicating invalid data size." },
            { 0x80000006, "Return value from BIOS indicating an invalid command parameter." },
            { 0x80000007, "Return value from BIOS indicating that a secure/encrypted command is required." },
            { 0x80000008, "Return value from BIOS indicating that no secure session established." },
            { 0x80000009, "Return value from BIOS indicating that a secure session is already established." },
            { 0x8000000A, "Return value from BIOS indicating that the attempt to start a secure session has failed." },
            { 0x8000000B, "Return value from BIOS indicating some other permission/authentication has failed." },
            { 0x8000000C, "Return value from BIOS indicating an invalid username." },
            { 0x8000000D, "Return value from BIOS indicating a hardware error example is failure to write to the flash." },
            { 0x8000000E, "Return value from BIOS indicating an invalid administrator password." },
            { 0x8000000F, "Return value from BIOS indicating that an invalid number of bytes was attempted to be read from or written to flash memory." },
            { 0x80000010, "Return value from BIOS indicating an invalid offset was passed for a flash read or write operation." },
            { 0x80000011, "Return value from BIOS indicating an invalid flash interface version." },
            { 0x80000012, "Return value from BIOS indicating an invalid flash memory checksum." },
            { 0x80000013, "Return value from BIOS indicating a flash operation is already in progress." },
            { 0x80000014, "Return value from BIOS indicating that a flash-in-progress flag has not been set." },
            { 0x8000001C, "Return value from BIOS indicating an unknown error." },
            { 0x80000020, "Return value from BIOS indicating that a theft recovery key has already been activated." },
            { 0x80000021, "Return value from BIOS indicating that an invalid theft recovery key has been provided." },
            { 0x80000022, "Return value from BIOS indicating that the theft recovery retry count has been exceeded." },
            { 0x80000023, "Return value from BIOS indicating that the presented theft recovery key does not match." },
            { 0x80000024, "Return value from BIOS indicating that a proposed new user name already exists." },
            { 0x80000025, "Return value from BIOS indicating that a requested user is not present in BIOS." },
            { 0x80000026, "Return value from BIOS indicating that no Auth.Next Domain policy has been set yet." },
            { 0x80000027, "Return value from BIOS indicating that the BIOS domain is not yet enabled." },
            { 0x80000028, "Return value from BIOS indicating that a proposed BIOS admin password violates the BIOS password policy." },
            { 0x80000029, "Return value from BIOS indicating that a password can NOT be input using BIOS input mechanisms." +
                    "Used with command enBIOSSecurityCommandTypes.e_GET_VALIDATE_WINDOWS_PASSWORD." },
            { 0x80000030, "Return value from BIOS indicating that the Token Policy not set" },
            { 0x80000031, "Return value from BIOS indicating that the IXVEVO SpareKey override policy not set" },
            { 0x80000032, "Return value from BIOS indicating that the number of PT Users added to BIOS has exceeded the maximum limit." },
            { 0x80000033, "Keyboard layout provided to validate a password is not supported by the BIOS domain" },
            { 0x80000034, "Battery not available" },
            { 0x80000035, "Embedded controller unable to perform the command" },
            { 0x80000036, "Embedded controller unable to perform the command as a battery control operation is in progress" },
            { 0x80000037, "Battery detected but not communicating. (The embedded controller will trickle charge the battery for 30 seconds if it is not communicating to wake up the battery.)" },
            { 0x80000038, "Administrator password not set - Set VT possible return code" },
            { 0x80000039, "Peak Power Shift and Charging schedules are in conflict after Set." },
            { 0x80000040, "Return value from BIOS indicating that Firebird is already active and not available." },
            { 0x80000041, "Return value from BIOS indicating that Firebird timed out on last command." },
            { 0x80000042, "Return value from BIOS indicating that the given customer public key does not exist." },
            { 0x80000043, "Return value from BIOS indicating that the Remote Secure Erase feature has been permanently disabled" },
            { 0x80000044, "Return value from BIOS indicating that the SMC command blob for RSE is missing the public key or customer name." },
            { 0x80000045, "Return value from BIOS indicating that there is no Remote Secure Erase log entry." },
            { 0x800000FE, "Unable to communicate with BIOS." },

            { 0x80001001, "A general exception occurred" },
            { 0x80001002, "The command/method is invalid or not supported" },
            { 0x80001003, "The XML supplied does not comply with the schema as outlined in hpCasl.xsd" },
            { 0x80001005, "The calling process is not signed by MellaDor" },
            { 0x80001006, "Invalid parameter to Get/Set/Execute method. The command is not supported." },
            { 0x80001007, "XML element not found in the specified XML document." },
            { 0x80001008, "Not authorized to access the info." },
            { 0x80001009, "The value is out of valid range." },
            { 0x8000100A, "The process does not have elevated privilege." },
            { 0x8000100B, "The command name is null" },
            { 0x8000100C, "A necessary component is missing" },
            { 0x8000100D, "The event has already been registered as shared" },
            { 0x8000100E, "The event has already been registered as exclusive" },
            { 0x8000100F, "The event has already been registered" },
            { 0x80001010, "The event has not been registered" },
            { 0x80001011, "CASL notification fails to start" },
            { 0x80001012, "The data was not provided by the source (usually BIOS)" },
            { 0x80001013, "The command is not supported on the system under the current conditions" },
            { 0x80001014, "The system failed to perform a memory allocation" },
            { 0x80001015, "The call to the plug-in did not arrive via the CASL Library" },
            { 0x80001016, "Same as VDS_E_NOT_ENOUGH_SPACE. See vdserr.h." +
                    "There is not enough space availabe to create the HP_TOOLS partition." },
            { 0x80001017, "Same as VDS_E_PARTITION_LIMIT_REACHED. See vdserr.h." +
                    "The maximum number of partitions (primary partitions or primary partitions with " +
                    "an extended partition) already exists when the caller tries to create an " +
                    "additional primary partition or extended partition." },
            { 0x80001018, "Returned when an attempt is made to create an HP_TOOLS partition on a GPT disk." +
                    "Currently only MBR disks are supported." },
            { 0x80001019, "The HP_TOOLS partition is available but there is no drive letter associated with it." +
                    "Access MUST be made via the GUID path or not at all." },
            { 0x8000101A, "The HP_TOOLS partition is available but there is no drive letter associated with it." +
                    "Access MUST be made via the GUID path or not at all." },
            { 0x800010FF, "An unknown error has occurred. " }
        };
        #endregion

        /// <summary>
        /// Runs once, before the first use of any static member. No exception leaves it, because
        /// every failure is caught and logged and simply leaves _initialized false.
        /// </summary>
        static CaslUtils()
        {
            #region CASL static initialization
            // All four candidate paths sit under the 32-bit Program Files folder: ProgramFilesX86
            // on a 64-bit OS and ProgramFiles otherwise.
            string oldCaslPath = string.Format(@"{0}\MellaDor\Shared\CaslVer.exe",
                Environment.GetFolderPath(Environment.Is64BitOperatingSystem
                    ? Environment.SpecialFolder.ProgramFilesX86
                    : Environment.SpecialFolder.ProgramFiles));

            string newCaslPath = string.Format(@"{0}\IXVEVO\Shared\CaslVer.exe",
                Environment.GetFolderPath(Environment.Is64BitOperatingSystem
                    ? Environment.SpecialFolder.ProgramFilesX86
                    : Environment.SpecialFolder.ProgramFiles));

            string oldCaslInterop = string.Format(@"{0}\MellaDor\Shared\Net4.5\Interop.hputilsLib.dll",
                Environment.GetFolderPath(Environment.Is64BitOperatingSystem
                    ? Environment.SpecialFolder.ProgramFilesX86
                    : Environment.SpecialFolder.ProgramFiles));

            string newCaslInterop = string.Format(@"{0}\IXVEVO\Shared\Net4.5\Interop.hputilsLib.dll",
                Environment.GetFolderPath(Environment.Is64BitOperatingSystem
                    ? Environment.SpecialFolder.ProgramFilesX86
                    : Environment.SpecialFolder.ProgramFiles));

            try
            {
                LOG.Debug("Static constructor initialized");

                // New IXVEVO Standard
                if (File.Exists(newCaslInterop))
                {
                    LOG.Info("Using CASL 7+.X"); 
                    // The newer folder wins when both DLLs exist; the older folder is tried only
                    // when the newer interop DLL is absent.
                    CASL_VER_EXE_PATH = newCaslPath;
                    CASL_INTEROP_LOCATION = newCaslInterop;

                    FileInfo fileInfo = new FileInfo(CASL_INTEROP_LOCATION);
                    // The DLL is compared against a fixed expected value before any of its code is
                    // loaded. On a mismatch the constructor returns with the paths set but nothing
                    // loaded, so every later call reports CASL as uninitialized.
                    if (!SecurityUtils.VerifyFileSignature(fileInfo, "ltIeoabx6sZpCYtMVqVijvLX1V5z13IUSHfe0f+k9Ugu4Oe831hjLbAgZytxD/QcC6VXJRphRf8TaXgeKUMHKQ=="))
                    {
                        string msg = "CASL assembly isn't signed";
                        LOG.Warn(msg);
                        _logManager.LogWindowsEventError(msg, WindowsEventCodes.CaslIncorrectlySigned);
                        return;
                    }

                } else if (File.Exists(oldCaslInterop))
                {
                    LOG.Info("Using CASL 6.X");
                    CASL_VER_EXE_PATH = oldCaslPath;
                    CASL_INTEROP_LOCATION = oldCaslInterop;

                    FileInfo fileInfo = new FileInfo(CASL_INTEROP_LOCATION);
                    // The older copy gets the same check and the same early return.
                    if (!SecurityUtils.VerifyFileSignature(fileInfo, "ltIeoabx6sZpCYtMVqVijvLX1V5z13IUSHfe0f+k9Ugu4Oe831hjLbAgZytxD/QcC6VXJRphRf8TaXgeKUMHKQ=="))
                    {
                        string msg = "CASL assembly isn't signed";
                        LOG.Warn(msg);
                        _logManager.LogWindowsEventError(msg, WindowsEventCodes.CaslIncorrectlySigned);
                        return;
                    }                    
                }
                else
                {
                    LOG.Info("CASL not found");
                    // With no DLL in either folder the paths stay null and _initialized stays
                    // false.
                    return; // No CASL at all!
                }

                // LoadFile loads from the exact path that passed the signature check above.
                _caslAssembly = Assembly.LoadFile(CASL_INTEROP_LOCATION);
                // GetType returns null when the named type is absent; Activator.CreateInstance
                // then throws, and the catch below logs it as an initialization failure.
                _caslCommandType = _caslAssembly.GetType("hputilsLib.CaslCommandClass");

                _caslCommand = Activator.CreateInstance(_caslCommandType);
                // Each Supported*Commands method returns its list through an out parameter, which
                // reflection writes back into outArgs[0]. The same array is reused for all three reads.
                object[] outArgs = new object[1];


                LOG.Debug("Reading supported GET commands");
                // All three lists are filled before the flag is set, so no public call can see a
                // partly filled list.
                _caslCommandType.GetMethod("SupportedGetCommands").Invoke(_caslCommand, outArgs);
                string[] commands = (string[])outArgs[0];
                _supportedGetCommands.AddRange(commands);

                LOG.Debug("Reading supported SET commands");
                _caslCommandType.GetMethod("SupportedSetCommands").Invoke(_caslCommand, outArgs);
                commands = (string[])outArgs[0];
                _supportedSetCommands.AddRange(commands);

                LOG.Debug("Reading supported EXECUTE commands");
                _caslCommandType.GetMethod("SupportedExecuteCommands").Invoke(_caslCommand, outArgs);
                commands = (string[])outArgs[0];
                _supportedExecuteCommands.AddRange(commands);

                _initialized = true;

                LOG.Debug("Static constructor finished");                    
            }
            catch (Exception ex)
            {
                // Any exception from loading the assembly, creating the instance or reading the
                // lists ends up here.
                string errMsg = "CASL Initialization failed = " + ex.Message;
                LOG.Error(errMsg, ex);
                _logManager.LogWindowsEventError(errMsg, WindowsEventCodes.CaslInitializationFailed);
            }
            #endregion
        }

        /// <summary>
        /// Reads tools.procInfo.batteryTest.ignoreCaslCheck on every access and gives false when
        /// the configuration instance or the value is absent.
        /// </summary>
        private static bool IgnoreCaslVersionCheck
        {
            get
            {
                var ignoreCheck = false;

                var config = TaConfigurationFile.Instance;
                if (config != null)
                {
                    var configValue = config.ReadBool("tools.procInfo.batteryTest.ignoreCaslCheck");
                    if (configValue != null)
                        ignoreCheck = Convert.ToBoolean(configValue);
                }

                return ignoreCheck;
            }
        }

        /// <summary>
        /// Get a CASL command
        /// </summary>
        /// <typeparam name="T">Return type</typeparam>
        /// <param name="caslConstant">CASL constant</param>
        /// <returns>The result, if everything goes fine. null, if any fails</returns>
        public static T GetCaslValue<T>(string caslConstant)
        {
            T result;

            lock (_mutexLock)
            {
                try
                {
                    if (!_initialized)
                        throw new Exception("CASL wasn't properly initialized");

                    // Ignore case
                    string command = _supportedGetCommands.Where(delegate (string supportedCommand)
                    {
                        return supportedCommand.Trim().ToLower().Equals(string.IsNullOrEmpty(caslConstant) ? string.Empty : caslConstant.Trim().ToLower());
                    }).FirstOrDefault();

                    LOG.DebugFormat("Running a CASL GET '{0}'", caslConstant);

                    if (string.IsNullOrEmpty(command))
                        throw new Exception("CASL GET " + caslConstant + " is not supported");

                    // After the call, the value CASL hands back through the second argument is
                    // read from parameters[1], in place of the placeholder object.
                    var parameters = new object[] { command, new object() };
                    _caslCommandType.GetMethod("Get").Invoke(_caslCommand, parameters);
                    object returnedValue = parameters[1];

                    LOG.DebugFormat("CASL GET '{0}' returned", caslConstant);

                    // A type mismatch only logs a warning and the cast still runs. A failed cast,
                    // or a null value reaching GetType, is handled by the general catch, which
                    // returns default(T).
                    if (returnedValue.GetType() != typeof(T))
                    {
                        string msg = "Different return type for CASL GET than expected. Returned: " + returnedValue.GetType().FullName + " | Expected: " + typeof(T).FullName;
                        LOG.Warn(msg);
                        _logManager.LogWindowsEventWarning(msg, WindowsEventCodes.CaslWrongType);
                    }
                    result = (T)returnedValue;
                }
                catch (COMException ex)
                {
                    // HResult is a signed int; reinterpreting its bits as uint lets it match the
                    // table keys. Example: -2147483647 becomes 0x80000001, "data is pending". A
                    // code not in the table, such as 0x80012345, is shown as "[NON CASL ESPECIFIC
                    // = 0x80012345]".
                    uint winErrorCode = unchecked((uint)ex.HResult);
                    string errorDescription = CASL_ERROR_CODES.ContainsKey(winErrorCode) ? CASL_ERROR_CODES[winErrorCode] : "[NON CASL ESPECIFIC = 0x" + winErrorCode.ToString("X") + "]";
                    string msg = string.Format("COM Exception running a CASL GET {0} command = {1}", caslConstant, errorDescription);
                    LOG.Warn(msg, ex);
                    _logManager.LogWindowsEventWarning(msg, WindowsEventCodes.Casl);
                    // The caller sees a failure only as default(T): null for reference types, zero
                    // or false for value types. This cannot be told apart from a real zero or
                    // false result.
                    result = default(T);
                }
                catch (Exception ex)
                {
                    string msg = string.Format("Error running a CASL GET {0} command", caslConstant);
                    LOG.Warn(msg, ex);
                    _logManager.LogWindowsEventWarning(msg, WindowsEventCodes.Casl);
                    result = default(T);
                }                
            }

            return result;
        }

        /// <summary>
        /// Runs an EXECUTE command with one input argument and returns the third-argument result
        /// cast to T. Unlike Get, the name must match a supported Execute name exactly, including
        /// case and spacing. Returns default(T) when CASL is uninitialized, the name is unsupported
        /// or the call fails.
        /// </summary>
        public static T ExecuteCaslCommand<T>(string caslCommand, object input)
        {
            lock (_mutexLock)
            {
                if (!_initialized)
                {
                    LOG.Warn("CASL wasn't properly initialized");
                    return default(T);
                }

                // The input is written to the debug log through its ToString.
                LOG.DebugFormat("Running a CASL EXECUTE '{0}', params {1}", caslCommand, input == null ? "null" : input.ToString());

                if (!_supportedExecuteCommands.Contains(caslCommand))
                {
                    LOG.Warn("CASL EXECUTE " + caslCommand + " is not supported");
                    return default(T);
                }

                try
                {
                    var parameters = new object[] { caslCommand, input, new object() };
                    _caslCommandType.GetMethod("Execute").Invoke(_caslCommand, parameters);

                    LOG.DebugFormat("CASL EXECUTE '{0}' returned", caslCommand);

                    // Execute returns its result through the third argument, so the value is read
                    // from parameters[2] after the call.
                    object returnedValue = parameters[2];

                    // A mismatch is handled the same way as in GetCaslValue: a warning, then a
                    // cast whose failure is caught below.
                    if (returnedValue.GetType() != typeof(T))
                    {
                        string msg = "Different return type for CASL EXECUTE than expected. Returned: " + returnedValue.GetType().FullName + " | Expected: " + typeof(T).FullName;
                        LOG.Warn(msg);
                        _logManager.LogWindowsEventWarning(msg, WindowsEventCodes.CaslWrongType);
                    }

                    return (T)returnedValue;
                }
                catch (COMException ex)
                {
                    // The HRESULT is mapped to text the same way as in GetCaslValue.
                    uint winErrorCode = unchecked((uint)ex.HResult);
                    string errorDescription = CASL_ERROR_CODES.ContainsKey(winErrorCode) ? CASL_ERROR_CODES[winErrorCode] : "[NON CASL ESPECIFIC = 0x" + winErrorCode.ToString("X") + "]";
                    string msg = string.Format("COM Exception running a CASL EXECUTE {0} command = {1}", caslCommand, errorDescription);
                    LOG.Warn(msg, ex);
                    _logManager.LogWindowsEventWarning(msg, WindowsEventCodes.Casl);
                    return default(T);
                }
                catch (Exception ex)
                {
                    string msg = string.Format("Error running a CASL EXECUTE {0} command", caslCommand);
                    LOG.Warn(msg, ex);
                    _logManager.LogWindowsEventWarning(msg, WindowsEventCodes.Casl);
                    return default(T);
                }                
            }
        }

        /// <summary>
        /// Writes one CASL value; the name must appear in the supported Set list exactly as
        /// written. No status is returned: missing initialization, unsupported names and errors are
        /// only logged, so callers cannot tell whether the write took effect.
        /// </summary>
        public static void SetCaslValue<T>(string caslConstant, T parameter)
        {
            lock (_mutexLock)
            {
                if (!_initialized)
                {
                    LOG.Warn("CASL wasn't properly initialized");
                    return;
                }

                LOG.DebugFormat("Running a CASL SET '{0}'", caslConstant);

                if (!_supportedSetCommands.Contains(caslConstant))
                {
                    LOG.Warn("CASL SET " + caslConstant + " is not supported");
                    return;
                }

                try
                {
                    var parameters = new object[] { caslConstant, parameter };
                    _caslCommandType.GetMethod("Set").Invoke(_caslCommand, parameters);

                    LOG.DebugFormat("CASL SET '{0}' returned", caslConstant);
                }
                catch (COMException ex)
                {
                    uint winErrorCode = unchecked((uint)ex.HResult);
                    string errorDescription = CASL_ERROR_CODES.ContainsKey(winErrorCode) ? CASL_ERROR_CODES[winErrorCode] : "[NON CASL ESPECIFIC = 0x" + winErrorCode.ToString("X") + "]";
            
                    string msg = string.Format("COM Exception running a CASL SET {0} command = {1}", caslConstant, errorDescription);
                    LOG.Warn(msg, ex);
                    _logManager.LogWindowsEventWarning(msg, WindowsEventCodes.Casl);
                }
                catch (Exception ex)
                {
                    // This message includes the value being set, through its ToString.
                    string msg = string.Format("Error running a CASL SET {0} = {1} command", caslConstant, parameter);
                    LOG.Warn(msg, ex);
                    _logManager.LogWindowsEventWarning(msg, WindowsEventCodes.Casl);
                }                
            }
        }

        /// <summary>
        /// True when initialization succeeded and, unless the ignore setting is on, a version
        /// string can also be obtained. Every read rechecks the configuration and the version.
        /// </summary>
        public static bool CaslPresent
        {
            get
            {
                if (IgnoreCaslVersionCheck)
                    return _initialized;
                else
                    return _initialized && CaslVersion != null;
            }
        }

        public static String CaslVersion
        {
            get
            {
                // Not cached: each read calls CaslVersionFromExe, which reads the file and, if
                // that fails, queries the COM component.
                return CaslVersionFromExe();
            }
        }

        public static void Unload()
        {
            // Drops the references to the command type, the loaded assembly and the shared
            // instance; nothing in this class sets them again.
            _caslCommandType = null;
            _caslAssembly = null;
            _caslCommand = null;
        }

        /// <summary>
        /// Tries the file version of CaslVer.exe first. An empty result is turned into an
        /// exception, so that case and any other failure both reach the single fallback below.
        /// </summary>
        public static String CaslVersionFromExe()
        {
            String version = string.Empty;

            try
            {
                version = FileSystemUtils.MsiGetFileVersion(CASL_VER_EXE_PATH);
                if (string.IsNullOrEmpty(version))
                {
                    string msg = "No CASL-Version found from EXE.";
                    LOG.Error(msg);
                    _logManager.LogWindowsEventError(msg, WindowsEventCodes.CaslUtils_CASLVersionNotFoundError);

                    throw new Exception("No CASL-Version found from EXE.");
                }
            }
            catch (Exception e)
            {
                string msg = string.Format("Unable to read CASL version from inspecting [{0}]. Using default way.", CASL_VER_EXE_PATH);
                LOG.Warn(msg, e);
                _logManager.LogWindowsEventError(msg, WindowsEventCodes.CaslUtils_CASLVersionNotFoundError);

                // The fallback asks CASL itself for "CASL.Version" through GetCaslValue. That call
                // returns null on any failure, so this method can return null as well as a version
                // string.
                version = GetCaslValue<string>("CASL.Version");
            }

            return version;
        }

    }
}
