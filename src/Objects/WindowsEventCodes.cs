/*
 * Assigns a fixed integer code to each named event. Codes are mostly grouped in blocks where a
 * bare name holds a round base value and prefixed names follow it, such as Battery at 200 with
 * Battery_NotSigned at 201 up to Battery_SerialNoNotFound at 220. Every member has an explicit
 * initializer, so declaration order never affects a value. Several names share a value, as noted
 * where they occur.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// The underlying type is int, so the largest value, 300011, fits easily. A cast such as
    /// (WindowsEventCodes)16 compiles although no member has that value, and Enum.IsDefined returns
    /// false for it. Enum.GetValues returns members sorted by value rather than written order, so
    /// Bios at 1200 comes right after DiskPhysical_WmiIterating at 1104.
    /// </summary>
    public enum WindowsEventCodes
    {
        /// <summary>
        /// Default is 0, the value of any unassigned field or default(WindowsEventCodes), so an
        /// uninitialised code reads as Default.
        /// </summary>
        Default = 0,
        IncorrectDigitalSignanture = 1,
        TouchpointAnalyticsClientCore = 2,
        Casl = 3,
        RegistryRead = 4,
        GetSMART = 5,
        ManufactureDate = 6,
        IncorrectHistoryDeserealization = 7,
        NotAbleToDownloadConfiguration = 8,
        ProviderFileNotSigned = 9,
        PluginDirectoryNotFound = 10,
        UnableToLoadProvidersFromFile = 11,
        ProviderNotInConfiguration = 12,
        UnableToAddFileToBacklog = 13,
        ErrorGeneratingJson = 14,
        NotAbleToOverrideConfiguration = 15,
        /// <summary>
        /// Values jump from 15 to 19 here; 16, 17 and 18 belong to no member, so ToString on those
        /// values gives the digits rather than a name.
        /// </summary>
        ErrorDeseralizingJsonViaUtils = 19,
        ErrorDeseralizingJsonArrayViaUtils = 20,
        ErrorSeralizingJsonViaUtils = 21,
        CaslWrongType = 22,
        FileVersioningCommit = 23,
        CaslInitializationFailed = 24,
        HpsaAssembly = 25,
        HpsaMethodNotFound = 26,
        ProcessPerformanceCounter = 27,
        GenericTransfer = 28,
        FileVersioningDuplicatedKey = 29,
        TaskAlternativeMethod = 30,
        ProviderAborted = 31,
        CaslIncorrectlySigned = 32,
        TACDevicePolicyFileFailure = 33,
        NamedPipe_CertificateValidationFailed = 34,
        Assembly_LoadingAssemblyFileFailed = 35,
        HPAssemblyLoadFailed = 36,
        InteractiveProcessDuplicateTokenFailure = 37,
        NamedPipe_SecurityValidationFailed = 38,
        Security_DigitalSignatureFailed = 39,
        /// <summary>
        /// SecurityUtils codes take 41 and 42 while GenericProxyError below takes 40; the explicit
        /// values, not the written order, decide each number.
        /// </summary>
        SecurityUtils_CertificateValidationFailed = 41,
        SecurityUtils_DigitalSignatureFailed = 42,
        GenericProxyError = 40,
        /// <summary>
        /// A new run starts at 80; no member takes 43 to 79, and within this run 89 is skipped
        /// between SecurityIniTamperedWith at 88 and FatalUnhandledException at 90.
        /// </summary>
        HashStoreDeserialization = 80,
        HashStoreSerialization = 81,
        SecurityStateTamperedWith = 82,
        SecurityHistoryTamperedWith = 83,
        SecurityConfigurationTamperedWith = 84,
        SecurityEmergencyBundledConfiguration = 85,
        TouchPointAnalytics_ExternalAppCommunicationServerError = 86,
        SecurityBacklogTamperedWith = 87,
        SecurityIniTamperedWith = 88,
        FatalUnhandledException = 90,
        FatalUnresolvedResource = 91,
        /// <summary>
        /// Undefined at 99 and ProcessInfo at 100 open the next run, which continues without gaps
        /// up to CaslUtils_CASLVersionNotFoundError at 115.
        /// </summary>
        Undefined = 99,
        ProcessInfo = 100,

        /// <summary>
        /// Default event ID for DefaultConsent
        /// </summary>
        DefaultConsent = 101,
        CloudStorage_NotConnectedCloud = 102,
        TaLocalConfigurationFailed = 103,
        IDMToken_GettingAuthTokenError = 104,
        OSHelper_ReadingCurrentBuildAndUBRInfoError = 105,
        TACJsonConverter_UnableToParseJToken = 106,
        Program_FatalMessage = 107,
        GetPrevMonitorGroupEventError = 108,
        Monitor_DeletingMonitorFolderError = 109,
        Monitor_ProcessSetupMonitorFailed = 110,
        ServiceConfigUtils_OpenServiceControlManager = 111,
        ServiceConfigUtils_ConfiguredFailureActions = 112,
        TACJsonConverter_UnableToFindTokenPath = 113,
        CloudStorage_Unauthorized = 114,
        CaslUtils_CASLVersionNotFoundError = 115,

        /// <summary>
        /// From here most blocks are hundreds-aligned: a base name such as Battery at 200 is
        /// followed by prefixed codes counting up, here 201 through 220 without gaps.
        /// </summary>
        Battery = 200,
        Battery_NotSigned = 201,
        Battery_NoCasl = 202,
        Battery_NotSupported = 203,
        Battery_BatteryCheckError = 204,
        Battery_BatteryCheckFail = 205,
        Battery_NoData_Win32_Battery = 206,
        Battery_Errorin_Win32_Battery = 207,
        Battery_Errorin_BatteryStatus = 208,
        Battery_Errorin_BatteryFullChargedCapacity = 209,
        Battery_Errorin_BatteryCycleCount = 210,
        Battery_Errorin_BatteryStaticData = 211,
        Battery_NonHP_BatteryFetchingError = 212,
        Battery_GetBatteryWarranty = 213,
        Battery_GetBatteryAge = 214,
        Battery_GetSystemAge = 215,
        Battery_InWarranty = 216,
        Battery_Warning_Abort = 217,
        Battery_ABOCheckError = 218,
        Battery_BatteryCareCheckError = 219,
        Battery_SerialNoNotFound = 220,

        /// <summary>
        /// Bios at 1200 is written before DiskLogical at 1000 and DiskPhysical at 1100; blocks are
        /// not in numeric order, so check the whole enum before choosing a new base value.
        /// </summary>
        Bios = 1200,
        Bios_Wmi = 1201,
        Bios_FailedToSave = 1202,

        /// <summary>
        /// DiskLogical has the value 1000, which Critical_Error also takes. The two compare equal,
        /// a switch cannot have case labels for both, and converting 1000 to text may give either
        /// name.
        /// </summary>
        DiskLogical = 1000,
        DiskLogical_ErrorParsing = 1001,
        DiskLogical_ErrorIterating = 1002,
        DiskLogical_Wmi = 1003,

        DiskPhysical = 1100,
        DiskPhysical_NotSigned = 1101,
        DiskPhysical_ErrorParsing = 1102,
        DiskPhysical_Wmi = 1103,
        DiskPhysical_WmiIterating = 1104,

        /// <summary>
        /// The DriverCrash block runs from 2200 to 2236 without gaps, the longest contiguous block
        /// in the enum.
        /// </summary>
        DriverCrash = 2200,
        DriverCrash_MinidumpFolderUnavailable = 2201,
        DriverCrash_DataFolderUnavailable = 2202,
        DriverCrash_TimerInitFailure = 2203,
        DriverCrash_DataFolderFailed = 2204,
        DriverCrash_RegReadFailure = 2205,
        DriverCrash_HistorySaveFailure = 2206,
        DriverCrash_CausedByDriverFetchFailed = 2207,
        DriverCrash_QueryFileFetchFailed = 2208,
        DriverCrash_PathFetchFailed = 2209,
        DriverCrash_QueryMissing = 2210,
        DriverCrash_QueryResultFail = 2211,
        DriverCrash_QuerySaveFail = 2212,
        DriverCrash_GetFileVerFailed = 2213,
        DriverCrash_DumpCopyFailure = 2214,
        DriverCrash_ManualSearchFailed = 2215,
        DriverCrash_OffsetFetchFailed = 2216,
        DriverCrash_DmpChkExitFail = 2217,
        DriverCrash_FaultyDrvrNotFound = 2218,
        DriverCrash_QueryFail = 2219,
        DriverCrash_PkgURL = 2220,
        DriverCrash_Pkghash = 2221,
        DriverCrash_PkgFileName = 2222,
        DriverCrash_PkgVersion = 2223,
        DriverCrash_PkgUnCompressFailure = 2224,
        DriverCrash_PkgZIPIntegrityFailure = 2225,
        DriverCrash_PkgInstallFolder = 2226,
        DriverCrash_PkgUpdateFail = 2227,
        DriverCrash_PkgIntegrityFailure = 2228,
        DriverCrash_DirDeletionFailed = 2229,
        DriverCrash_SymblSrvUrl = 2230,
        DriverCrash_ConnectionFailure = 2231,
        DriverCrash_UpdateSettingFailure = 2232,
        DriverCrash_Blocked = 2233,
        DriverCrash_ParseDump2Failed = 2234,
        DriverCrash_InterctiveProcessFailure = 2235,
        DriverCrash_TraverseDumpFileException = 2236,

        Biosphere = 500,
        Biosphere_CaslError = 501,

        Graphics = 900,
        Graphics_Aero = 901,
        Graphics_ErrorParsing = 902,
        Graphics_ErrorIterating = 903,
        Graphics_Wmi = 904,

        HPITImage = 1500,
        HPITImage_DateTime = 1501,

        Memory = 800,
        Memory_ErrorParsing = 801,
        Memory_ErrorRetrieving = 802,
        Memory_Wmi = 803,

        MemoryPhysical = 1600,
        MemoryPhysical_ErrorParsing = 1601,
        MemoryPhysical_Wmi = 1602,

        OperatingSystem = 700,
        OperatingSystem_Wmi = 701,
        OperatingSystem_ErrorReading = 702,
        OperatingSystem_ErrorFetchingData = 703,

        PnPDevice = 300,
        PnPDevice_ErrorParsing = 301,
        PnPDevice_ErrorIterating = 302,
        PnPDevice_Wmi = 303,

        /// <summary>
        /// The base member is spelled PnPDriver, while codes 1901 to 1911 use the prefix
        /// PnpDriver_; Enum.Parse is case-sensitive by default, so the exact spelling matters.
        /// </summary>
        PnPDriver = 1900,
        PnpDriver_ErrorParsing = 1901,
        PnpDriver_ErrorIterating = 1902,
        PnpDriver_Wmi = 1903,
        PnpDriver_InfError = 1904,
        PnpDriver_InfKeyValSplit = 1905,
        PnpDriver_InfEmptyDescription = 1906,
        PnpDriver_InfDescError = 1907,
        PnpDriver_InfVerError = 1908,
        PnpDriver_InfReadError = 1909,
        PnpDriver_DeviceReadError = 1910,
        PnpDriver_RegDeviceError = 1911,

        RealTimeClock = 1800,
        RealTimeClock_W32TmProcess = 1801,
        RealTimeClock_Service_Not_Running = 1802,
        RealTimeClock_RegexRelated = 1803,
        RealTimeClock_W32TmParsing = 1804,

        SmartDrive = 400,
        SmartDrive_NotSigned = 401,
        SmartDrive_AllZero = 402,

        DiskSelfTest = 2100,
        DiskSelfTest_NotSigned = 2101,
        DiskSelfTest_ConfigurationIgnoredStatusMissing = 2102,
        DiskSelfTest_ConfigurationDiskProbeWaitTimeMissing = 2103,

        StorageUsage = 3200,
        StorageUsage_WmiPhysicalDisk = 3201,
        StorageUsage_WmiLogicalDisk = 3202,
        StorageUsage_UnauthorizedAccessToDirectory = 3203,
        StorageUsage_ErrorAccessingDirectory = 3204,
        StorageUsage_FolderSizeNotCalculated = 3205,

        System = 600,
        System_Processor = 601,
        System_Wmi = 602,
        System_NoDataFound = 603,
        System_Wmi_Failure = 604,
        System_Win32_ProcessorName_Failure = 605,
        System_BornonDate_Failure = 606,
        System_Properties_Failure = 607,
        System_BaseBoard_Wmi_Failure = 608,
        System_Wmi_FetchSystemPropertiesFailed = 609,

        Thermal = 1700,
        Thermal_NotSigned = 1701,
        Thermal_SmartNotSigned = 1702,
        Thermal_CaslCommand = 1703,
        Thermal_NoOutput = 1704,
        Thermal_NonZeroExitCode = 1705,
        ThermalMonitor_GetThermalInfoException = 1706,
        ThermalMonitor_SmartDriveDigitalSignatureFailed = 1707,
        /// <summary>
        /// ThermalUtils_HardwareRestrictionsFound is 9900, outside the 1700 to 1707 range of the
        /// Thermal names around it, so a check for values from 1700 to 1799 does not include it.
        /// </summary>
        ThermalUtils_HardwareRestrictionsFound = 9900,

        WindowsEvents = 1400,
        WindowsEvents_InvalidConfiguration = 1401,
        WindowsEvents_InvalidChannel = 1402,
        WindowsEvents_UnauthorizedOperation = 1403,
        WindowsEvents_ErrorReadingChannelEvents = 1404,
        WindowsEvents_ThreadAbort = 1405,
        WindowsEvents_ErrorCollectingData = 1406,

        /// <summary>
        /// Status, WindowsProcesses and SystemState each have only their base value: 2300, 2400 and
        /// 2800.
        /// </summary>
        Status = 2300,

        WindowsProcesses = 2400,

        ApplicationsInstalled = 2500,
        ApplicationsInstalled_Wmi = 2501,
        ApplicationsInstalled_ErrorParsing = 2502,
        ApplicationsInstalled_ErrorRetrieving = 2503,
        ApplicationsInstalled_Anonymizing = 2504,
        ApplicationsInstalled_RegistryError = 2505,
        ApplicationsInstalled_NoSecurityIdFound = 2506,
        ApplicationsInstalled_NoOsVersionFound = 2507,
        /// <summary>
        /// Names from 2508 to 2513 use the prefix ApplicationInstalled_, without the s of
        /// ApplicationsInstalled_ used for 2501 to 2507, while continuing the same numeric run.
        /// </summary>
        ApplicationInstalled_WinStoreAppInfoFalied = 2508,
        ApplicationInstalled_CreateDirectoryFailed = 2509,
        ApplicationInstalled_InserDataFailed = 2510,
        ApplicationInstalled_FindInstalledPackagesFailed = 2511,
        ApplicationInstalled_VendorInfoFailed = 2512,
        ApplicationInstalled_GetVersionInfoFailed = 2513,

        Network = 2600,
        Network_Router = 2601,
        Network_NetworkAdapterWMI = 2602,

        WindowsServices = 2700,
        WindowsServices_Wmi = 2701,
        WindowsServiceManager_ServiceError = 2702,
        WindowsServiceManager_ServiceControlDatabaseError = 2703,

        SystemState = 2800,

        WindowsUpdates = 2900,
        WindowsUpdates_Search = 2901,
        WindowsUpdates_Item = 2902,
        WindowsUpdates_Timeout = 2903,

        /// <summary>
        /// HpsaUpdates and HpsaMessages below use the same three values, 3100, 3102 and 3103, so
        /// each name equals its counterpart, for example HpsaUpdates_Search == HpsaMessages_Search;
        /// 3101 belongs to no member.
        /// </summary>
        HpsaUpdates = 3100,
        HpsaUpdates_Classes_Not_Loaded = 3102,
        HpsaUpdates_Search = 3103,

        /// <summary>
        /// Names that reuse a value are aliases; Enum.GetName and ToString on 3100 return one of
        /// the two names, and which one is not fixed.
        /// </summary>
        HpsaMessages = 3100,
        HpsaMessages_Classes_Not_Loaded = 3102,
        HpsaMessages_Search = 3103,

        /// <summary>
        /// HPApps starts at 10000, the first five-digit base, and its codes run from 10001 to
        /// 10004.
        /// </summary>
        HPApps = 10000,
        HPApps_ConfigurationString = 10001,
        HPApps_AppMetadata = 10002,
        HPApps_Error = 10003,
        HPApps_NotValidJsonInFile = 10004,

        Monitor = 3300,
        Monitor_Wmi = 3301,
        Monitor_ErrorParsing = 3302,

        Slots = 3400,
        Slots_Wmi = 3401,
        Slots_ErrorParsing = 3402,

        EnvironmentVariable = 3500,
        EnvironmentVariable_WMI = 3501,
        EnvironmentVariable_ErrorParsing = 3502,
        EnvironmentVariable_UserAccountWmi = 3503,

        Processor = 3600,
        Processor_Wmi = 3601,
        Processor_ErrorParsing = 3602,
        Processor_Field_NotFound = 3603,
        Processor_Virtualization_NotFound_NonHP = 3604,
        Processor_Virtualization_NotFound_HP = 3605,
        Processor_HPBIOS_BIOSEnumeration_Failure = 3606,

        Security = 3700,
        Security_NetworkLoginProfileWmi = 3701,
        Security_UserAccountWmi = 3702,
        Security_ErrorParsing = 3703,
        Security_Field_NotFound = 3704,
        Security_Error_UserInfo0 = 3705,
        Security_Error_UserInfo3 = 3706,

        SystemStateMonitor = 3800,
        SystemStateMonitor_NO_StateDir_Found = 3801,
        SystemStateMonitor_Invalid_Dir = 3802,
        SystemStateMonitor_Zero_Samples = 3803,
        SystemStateMonitor_Samples_Read_Error = 3804,
        SystemStateMonitor_Less_Samples = 3805,
        SystemStateMonitor_NoConsent = 3806,
        SystemStateMonitor_Task_Cancelled = 3807,
        SystemStateMonitor_Error_OnStart = 3808,
        SystemStateMonitor_Error_OnSampling = 3809,

        HPBiosSensor = 3900,
        HPBiosSensor_ErrorParsing = 3901,
        HPBiosSensor_Field_NotFound = 3902,
        HPBiosSensor_WMI = 3903,
        HPBiosSensor_NoData = 3904,
        HPBiosSensor_Save = 3905,
        HPBiosSensor_LimitCrossed = 3906,

        HPBios = 4000,
        HPBios_Wmi = 4001,
        HPBios_ErrorParsing = 4002,
        HPBios_Field_NotFound = 4003,
        HPBios_NoData = 4004,

        WebHistory = 4100,
        WebHistory_Wmi = 4101,
        WebHistory_ErrorParsing = 4102,
        WebHistory_Field_NotFound = 4103,
        WebHistory_NoData = 4104,
        WebHistory_ErrorinChrome = 4105,
        WebHistory_ErrorinFirefox = 4106,
        WebHistory_ErrorinIE = 4107,
        WebHistory_ErrorinGettingRangeDates = 4108,
        WebHistory_ErrorParsingWebBrowserHistoryConfig = 4109,
        WebHistory_ErrorParsingBYODConfig = 4110,
        WebHistory_ErrorinGettingSQLiteDatabase = 4111,
        WebHistory_ErrorDataInCollection = 4112,

        InstalledWindowsUpdates = 4200,
        InstalledWindowsUpdates_UnableToGetUpdates = 4201,
        InstalledWindowsUpdates_UnableToParseUpdate = 4202,

        WindowsProcessMonitor = 4300,
        WindowsProcessMonitor_CpuUsage = 4301,

        NVME = 4400,
        NVME_NoData = 4401,
        NVME_WMI = 4402,
        NVME_ErrorDriverData = 4403,

        /// <summary>
        /// ThermalMonitor has its own base at 4600, apart from the Thermal block at 1700, where the
        /// ThermalMonitor_ prefixed codes are 1706 and 1707.
        /// </summary>
        ThermalMonitor = 4600,

        WindowsPerformance = 4700,
        WindowsPerformance_ErrorReadingChannelEvents = 4701,
        WindowsPerformance_UnauthorizedOperation = 4702,
        WindowsPerformance_InvalidConfiguration = 4703,
        WindowsPerformance_ErrorReadingEventsData = 4704,
        WindowsPerformance_GettingProviderDataQueryException = 4705,

        SystemMonitor = 4800,
        SystemMonitor_FetchingMemoryUsage_Error = 4801,
        SystemMonitor_MemoryUsage_Error = 4802,
        SystemMonitor_FetchingCPUUsage_Error = 4803,
        SystemMonitor_Fetching_Zero_DeviceOnCharger_Error = 4804,
        SystemMonitor_Fetching_MoreThan_100_DeviceOnCharger_Error = 4805,
        SystemMonitor_Fetching_DeviceOnCharger_Error = 4806,
        SystemMonitor_Setup_error = 4807,

        /// <summary>
        /// TPMProvider is the base at 4900, and the codes after it use the shorter prefix TPM_.
        /// </summary>
        TPMProvider = 4900,
        TPM_WMI = 4901,
        TPM_ErrorParsing = 4902,
        TPM_ReadManufacturerVersionFailed = 4903,

        /// <summary>
        /// TA_GeneralInfo is 5000; the ETD_ codes and ProcInfoExeFailed, at 5001 to 5003, share its
        /// block although their names carry other prefixes.
        /// </summary>
        TA_GeneralInfo = 5000,
        ETD_GetSmartExeStartFailed = 5001,
        ETD_GetSmartCmdFailed = 5002,
        ProcInfoExeFailed = 5003,

        Consent = 5100,
        Consent_ErrorRetrieving = 5101,
        Consent_NotFound = 5102,

        SureRecover = 5200,
        SureRecover_Wmi = 5201,
        SureRecover_ErrorParsing = 5202,
        SureRecover_Field_NotFound = 5203,
        SureRecover_NoData = 5204,

        /// <summary>
        /// SystemDriver skips 5303 between SystemDriver_InstalleDate_Error at 5302 and
        /// SystemDriver_Error at 5304.
        /// </summary>
        SystemDriver = 5300,
        SystemDriver_Wmi = 5301,
        SystemDriver_InstalleDate_Error = 5302,
        SystemDriver_Error = 5304,
        SystemDriver_FetchDriverVersionFailed = 5305,

        GraphicsSettings = 5400,
        GraphicsSettings_GraphicsCollectionFailed = 5401,

        GraphicsMonitor = 5500,

        /// <summary>
        /// GraphicsCard holds 5600, and the two codes after it, 5601 and 5602, do not carry the
        /// GraphicsCard prefix.
        /// </summary>
        GraphicsCard = 5600,
        GraphicsTemperature = 5601,
        Graphics_GraphicsCardCollectionFailed = 5602,

        /// <summary>
        /// DeviceOnlineTime has the value 6000, which GpuNamedPipeClient_ConnectHEPServiceFailed
        /// also takes, so the two names are interchangeable as values.
        /// </summary>
        DeviceOnlineTime = 6000,
        DeviceOnlineTime_Duration = 6001,
        DeviceOnlineTime_FileNotGenerated = 6002,

        WindowsDefender = 6100,
        /// <summary>
        /// After the 6100 base, the WindowsDefender codes are 6102 and then 6013 to 6017, which are
        /// below the base. Enum.GetValues therefore lists those five before WindowsDefender itself,
        /// and 6101 belongs to no member.
        /// </summary>
        WindowsDefender_InvalidConfiguration = 6102,
        WindowsDefender_InvalidChannel = 6013,
        WindowsDefender_UnauthorizedOperation = 6014,
        WindowsDefender_ErrorReadingChannelEvents = 6015,
        WindowsDefender_ThreadAbort = 6016,
        WindowsDefender_ErrorCollectingData = 6017,

        /// <summary>
        /// APIGatewayKinesis runs from 5700 to 5710 without gaps and is written after the 6100
        /// block.
        /// </summary>
        APIGatewayKinesis = 5700,
        APIGatewayKinesis_GetAuthTokenFailed = 5701,
        APIGatewayKinesis_GetAuthTokenReceived = 5702,
        APIGatewayKinesis_UploadUsingUnsecured = 5703,
        APIGatewayKinesis_UploadFailed = 5704,
        APIGatewayKinesis_UploadFailedErrorCode = 5705,
        APIGatewayKinesis_PutRecordException = 5706,
        APIGatewayKinesis_ProxyAuthentication_Status = 5707,
        APIGatewayKinesis_KinesisPutRecordFailure = 5708,
        APIGatewayKinesis_PutRecordRequestFailed = 5709,
        APIGatewayKinesis_SendRecordToKinesisFailed = 5710,

        /// <summary>
        /// Critical_Error reuses 1000, the value of DiskLogical, so comparing a code to
        /// Critical_Error is also true for DiskLogical.
        /// </summary>
        Critical_Error = 1000,

        /// <summary>
        /// CoreProviderLoader codes take 20001 to 20004, a block whose base value 20000 has no
        /// member.
        /// </summary>
        CoreProviderLoader_RefreshProviders_Faliure = 20001,
        CoreProviderLoader_FilterProviders_Faliure = 20002,
        CoreProviderLoader_FileException = 20003,
        CoreProviderLoader_FileIOException = 20004,

        /// <summary>
        /// The value 6000 is also DeviceOnlineTime. From here to the end, written position does not
        /// follow value: 4500, 6000, 7000, 8000, 9000 and 30000 runs are mixed.
        /// </summary>
        GpuNamedPipeClient_ConnectHEPServiceFailed = 6000,
        /// <summary>
        /// The TouchpointGpu_ codes are split: 30001 and 30009 are here, and 30002 to 30008 are at
        /// the end of the enum.
        /// </summary>
        TouchpointGpu_Abnormally_Exited = 30001,
        TouchpointGpu_Hardware_Information = 30009,
        /// <summary>
        /// RecoverSetting codes are six-digit values, 300010 and 300011, and are not part of the
        /// five-digit 30001 to 30009 run beside them.
        /// </summary>
        RecoverSetting_ManagementException = 300010,
        RecoverSetting_WMIMethodException = 300011,
        /// <summary>
        /// The 7000, 8000 and 9000 runs start with a specific name rather than a bare base name
        /// such as Battery.
        /// </summary>
        GraphicsProviderNamePipeClientFailed = 7000,
        GPUNamePipeException = 7001,
        TouchpointGPURunningFailed = 7002,
        ProviderRunner_ErrorInProessingProvider = 8000,
        ProviderRunner_ProviderException = 8001,
        ProviderRunner_SecurityWarning = 8002,
        NamedPipe_ValidationError = 9000,
        NamedPipe_SignatureCheckFailed = 9001,
        /// <summary>
        /// NamedPipe_ codes run from 9000 to 9003; NamedPipe_CertificateValidationFailed at 34 and
        /// NamedPipe_SecurityValidationFailed at 38 use the same prefix with much smaller values.
        /// </summary>
        NamedPipe_SecuredNamedPipeValidation=9002,
        NamedPipe_NamedPipeConnectionsError=9003,
        /// <summary>
        /// These three take 4500 to 4502, the hundred left free between NVME at 4400 and
        /// ThermalMonitor at 4600.
        /// </summary>
        NamedPipeclient_ConnectionError = 4500,
        HTTPS_DownloadingError = 4501,
        ThrottleModel_Error = 4502,
        TouchpointGpu_Exited_Status = 30002,
        TouchpointGpu_HardwareId_NotPresent = 30003,
        TouchpointGpu_DataCollection_Error = 30004,
        TouchpointGpu_DataCollection_BlackList_Hardware = 30005,
        TouchpointGpu_Running_Status = 30006,
        TouchpointGpu_Kill_Status = 30007,
        /// <summary>
        /// The last member has no trailing comma; adding one, or a new member after it, leaves
        /// every existing value unchanged because all values are explicit.
        /// </summary>
        TouchpointGpu_Hardware_Instance_Status = 30008
    }
}
