/*
 * Managed binding to kave7.dll: enums and structs mirror the engine's codes and memory layouts,
 * private DllImport declarations bind its entry points, and public static methods forward to them
 * and return the native int result unchanged. Scan calls return an object ID and a KAV_RESULT
 * through ref parameters, while the engine calls back through a CallbackType delegate supplied at
 * initialization or monitor load. Text getters pass a Win32OutString, a fixed 260-char buffer, and
 * copy its contents into a ref string. Monitor settings structs are boxed and marshalled AsAny, so
 * each monitor entry point accepts any settings struct.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace KAVSDK7
{
    /// <summary>
    /// Passed to kavef01 as a 4-byte integer (I4), so the engine sees 0, 1 and 2 in declaration
    /// order.
    /// </summary>
    public enum KAV_SCANNER_HOST_TYPE
    {
        KAV_SHT_INPROC,
        KAV_SHT_OUTPROC,
        KAV_SHT_SERVICE
    }

    /// <summary>
    /// Written back through the ref pResult of the scan calls as a 4-byte int, the default
    /// underlying type; 0 means clean and the rest follow in order up to 10.
    /// </summary>
    public enum KAV_RESULT
    {
        KAV_S_R_CLEAN = 0,
        KAV_S_R_INFECTED, // Infected
        KAV_S_R_DISINFECTED, // Disinfected
        KAV_S_R_SUSPICIOUS, // Suspected malware
        KAV_S_R_NONSCANNED, // Not scanned
        KAV_S_R_CORRUPTED, // Corrupted file
        KAV_S_R_ACCESSDENIED, // Access denied
        KAV_S_R_CANCELED, // Scanning canceled
        KAV_S_R_FAILURE, // Internal error
        KAV_S_R_SKIPPED, // Skipped object
        KAV_S_R_PASSWORD_PROTECTED // Object is password protected
    }
    /// <summary>
    /// Marshalled as U4 to kavef08; the numbering starts at 0.
    /// </summary>
    public enum CRITICAL_AREA_TYPE
    {
        SYSTEM_MEMORY = 0,
        BOOT_SECTORS,
        STARTUP_OBJECTS
    }

    /// <summary>
    /// Numbering starts at 1, so default(MONITOR_TYPE), which is 0, matches no named monitor. The
    /// same values appear in kavef33, kavef35, kavef36 and kavef37, and in
    /// KAV_MONITOR_SETTINGS.enType.
    /// </summary>
    public enum MONITOR_TYPE
    {
        FILE_MONITOR = 1,
        POP3_MONITOR,
        SMTP_MONITOR,
        WEB_MONITOR,
        PDM_MONITOR
    }

    /// <summary>
    /// This is the return type of CallbackType, so each callback invocation answers the engine with
    /// one of these codes; CLBK_OK is 0.
    /// </summary>
    public enum CALLBACK_RESULT
    {
        CLBK_OK = 0,
        CLBK_CANCEL_OBJECT, // Cancel scanning of the current object
        CLBK_CANCEL_ALL, // Cancel scanning of all objects in monitor or scan tasks
        CLBK_CLEAN_OBJECT, // Continue scanning with disinfection
        CLBK_DELETE_OBJECT, // Continue scanning with deletion of the object
        CLBK_CLEAN_DELETE_OBJECT, // Continue scanning with disinfection and deletion of the object
        CLBK_SKIP_OBJECT, // Skip the current object and continue scanning
        CLBK_SKIP_ALL, // Skip all objects of the corresponding monitor or scan task
        CLBK_MORE_BYTES, // Return first bytes of file for heuristic analysis
        CLBK_DENY, // Deny access to current object
        CLBK_TERMINATE // Terminate the monitored application (PSM only!)
    }

    /// <summary>
    /// Callback function
    /// </summary>
    /// <param name="Event">type of event</param>
    /// <param name="Param">value</param>
    /// <param name="ObjectName">name of scanning object</param>
    /// <param name="VirusName">virus name</param>
    /// <param name="UserValue">user value</param>
    /// <param name="ObjectID">ID of scanning object</param>
    /// <param name="MonitorID">ID of monitor</param>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate CALLBACK_RESULT CallbackType
    (
        [MarshalAs(UnmanagedType.U4)] uint Event,
        [MarshalAs(UnmanagedType.U4)] uint Param,
        [MarshalAs(UnmanagedType.LPWStr)] string ObjectName,
        [MarshalAs(UnmanagedType.LPWStr)] string VirusName,
        [MarshalAs(UnmanagedType.U4)] uint UserValue,
        [MarshalAs(UnmanagedType.U4)] uint ObjectID,
        [MarshalAs(UnmanagedType.U4)] uint MonitorID
    );

    /// <summary>
    /// The string field makes this struct non-blittable, so the marshaller builds a native copy for
    /// kavef12 and copies it back after the call. ByValTStr stores at most 255 chars plus the
    /// terminator in the 256-char buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct KAV_LICENSE_INFO
    {
        // Полный путь к ключевому файлу
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (int)KaveConstants.KAV_MAX_KEYFILE_NAME)]
        public string KeyFileName;
        [MarshalAs(UnmanagedType.U4)] public uint dwExpDateYear; // Дата истечения срока действия лицензии: год - Four-digit number
        [MarshalAs(UnmanagedType.U4)] public uint dwExpDateMonth; // месяц : [1,12]
        [MarshalAs(UnmanagedType.U4)] public uint dwExpDateDay; // день : [1,31]
    }

    /// <summary>
    /// The codes run from 0x800 to 0x811, above every EVENT_ constant in KaveConstants (the highest
    /// is 0x400), so the two sets never share a value.
    /// </summary>
    public enum PDM_EVENTS
    {
        EVENT_PDM_UNKNOWN = 0x00000800, // Unknown suspicious activity
        EVENT_PDM_NETWORK_WORM = 0x00000801, // Suspected network worm
        EVENT_PDM_REGISTER_FOR_AUTOSTART = 0x00000802, // Autostart registration
        EVENT_PDM_P2P_WORM = 0x00000803, // Suspected P2P worm
        EVENT_PDM_NETWORK_COPY = 0x00000804, // Network copy
        EVENT_PDM_REDIRECT = 0x00000805, // Redirect
        EVENT_PDM_HIDDEN_OBJ = 0x00000806, // Create hidden file
        EVENT_PDM_INVADER = 0x00000807, // Possible polymorphic code
        EVENT_PDM_INVADER_LOADER = 0x00000808, // Possible malicious loader
        EVENT_PDM_SYSTEM_CHANGE = 0x00000809, // Modification of system settings
        EVENT_PDM_HIDDEN_INSTALL = 0x0000080a, // Hidden software installation
        EVENT_PDM_BUFFER_OVERRUN = 0x0000080b, // Stack Protection
        EVENT_PDM_DEP = 0x0000080c, /* Data Execution Prevention */
        EVENT_PDM_HOSTS = 0x0000080d, /* Hacking HOSTS file */
        EVENT_PDM_DOWNLOADER = 0x0000080e, /* Possible dangerous downloader */
        EVENT_PDM_TROJAN = 0x0000080f, /* Possible Trojan */
        EVENT_PDM_DRIVER_INSTALLATION = 0x00000810, /* Suspicious driver installation */
        EVENT_PDM_PSTORE = 0x00000811 /* Attempt to steal authentication data */
    }

    /// <summary>
    /// Numbering runs from 0 to 5 in declaration order.
    /// </summary>
    public enum PDM_ACTIONS
    {
        PDM_ACTION_UNKNOWN = 0,
        PDM_ACTION_DETECT,
        PDM_ACTION_ROLLBACK,
        PDM_ACTION_TERMINATE_FAILED,
        PDM_ACTION_ROLLBACK_FAILED,
        PDM_ACTION_PROCESS_TERMINATED     // TERMINATE_ACTION_TERMINATED has meaning that process in actual fact was terminated!
    }

    /// <summary>
    /// With no StructLayout attribute, C# still lays out a struct sequentially, so these seven
    /// uints form a 28-byte block that kavef14 fills in field order.
    /// </summary>
    public struct KAV_DATABASES_INFO
    {
        [MarshalAs(UnmanagedType.U4)] public uint m_dwNumberOfViruses;
        [MarshalAs(UnmanagedType.U4)] public uint m_dwLastUpdateYear;
        [MarshalAs(UnmanagedType.U4)] public uint m_dwLastUpdateMonth;
        [MarshalAs(UnmanagedType.U4)] public uint m_dwLastUpdateDay;
        [MarshalAs(UnmanagedType.U4)] public uint m_dwLastUpdateHour;
        [MarshalAs(UnmanagedType.U4)] public uint m_dwLastUpdateMinute;
        [MarshalAs(UnmanagedType.U4)] public uint m_dwLastUpdateSecond;
    }

    /// <summary>
    /// Common header that each monitor settings struct embeds as its first field s. The native side
    /// therefore finds the size and monitor type at the start of any settings block.
    /// </summary>
    public struct KAV_MONITOR_SETTINGS
    {
        [MarshalAs(UnmanagedType.U4)] public uint dwSettingsStructSize;
        [MarshalAs(UnmanagedType.U4)] public MONITOR_TYPE enType;
    }

    /// <summary>
    /// The two mask strings are LPWStr pointers, so marshalling allocates native UTF-16 copies for
    /// the call rather than storing the text inline. The mode fields are uints, like the
    /// dwScanningMode and dwCleaningMode parameters of the scan calls.
    /// </summary>
    public struct KAV_FILE_MONITOR_SETTINGSW
    {
        public KAV_MONITOR_SETTINGS s;
        [MarshalAs(UnmanagedType.U4)] public uint dwScanningMode;
        [MarshalAs(UnmanagedType.U4)] public uint dwCleaningMode;
        [MarshalAs(UnmanagedType.U4)] public uint dwTimeout;
        [MarshalAs(UnmanagedType.U4)] public uint dwSizeLimitMB;
        [MarshalAs(UnmanagedType.LPWStr)] public string pExcludeMask;
        [MarshalAs(UnmanagedType.LPWStr)] public string pIncludeMask;
        [MarshalAs(UnmanagedType.U2)] public ushort cReserved;
    }

    /// <summary>
    /// bOnlyIncomingMail is marshalled as a 4-byte Win32 BOOL, so a C# true arrives as a nonzero
    /// int.
    /// </summary>
    public struct KAV_POP3_MONITOR_SETTINGS
    {
        public KAV_MONITOR_SETTINGS s;
        [MarshalAs(UnmanagedType.U4)] public uint dwScanningMode;
        [MarshalAs(UnmanagedType.U4)] public uint dwCleaningMode;
        [MarshalAs(UnmanagedType.U4)] public uint dwTimeout;
        [MarshalAs(UnmanagedType.Bool)] public bool bOnlyIncomingMail;
    }


    /// <summary>
    /// Static only: every public method calls exactly one native entry point and adds at most
    /// buffer handling or boxing around it.
    /// </summary>
    public class KaveFunctions
    {
        #region Native Functions

        /// <summary>
        /// The delegate becomes a native function pointer that stays valid only while the delegate
        /// object is reachable. A caller must keep its own reference to pfnUserCallback for as long
        /// as the engine may call it.
        /// </summary>
        [DllImport("kave7.dll", EntryPoint = "kavef01")]
        private static extern int kavef01(
                [MarshalAs(UnmanagedType.LPWStr)] string pTempFolder,
                [MarshalAs(UnmanagedType.LPWStr)] string pDatabasesPath,
                [MarshalAs(UnmanagedType.I4)] KAV_SCANNER_HOST_TYPE enScannerHostType,
                [MarshalAs(UnmanagedType.U4)] uint dwOutprocScannersCount,
                [MarshalAs(UnmanagedType.U4)] uint dwScanningThreadsCount,
                [MarshalAs(UnmanagedType.U4)] uint dwQueueLength,
                [MarshalAs(UnmanagedType.FunctionPtr)] CallbackType pfnUserCallback);

        [DllImport("kave7.dll", EntryPoint = "kavef03")]
        private static extern int kavef03();

        /// <summary>
        /// The ref parameters pass pointers, so the engine writes the object ID and the KAV_RESULT
        /// directly into the caller's variables.
        /// </summary>
        [DllImport("kave7.dll", EntryPoint = "kavef04")]
        private static extern int kavef04(
            [MarshalAs(UnmanagedType.LPWStr)] string pScanFileName,
            [MarshalAs(UnmanagedType.U4)] uint dwScanPriority,
            [MarshalAs(UnmanagedType.U4)] uint dwScanningMode,
            [MarshalAs(UnmanagedType.U4)] uint dwCleaningMode,
            [MarshalAs(UnmanagedType.U4)] uint dwScanTimeout,
            [MarshalAs(UnmanagedType.U4)] uint dwUserValue,
            ref uint pdwObjectID,
            ref KAV_RESULT pResult);
            
        /// <summary>
        /// The IStream goes to native code as a COM interface pointer, so the engine reads the data
        /// through that interface.
        /// </summary>
        [DllImport("kave7.dll", EntryPoint = "kavef06")]
        private static extern int kavef06(
            [MarshalAs(UnmanagedType.Interface)] IStream pIStream,
            [MarshalAs(UnmanagedType.U4)] uint dwScanPriority,
            [MarshalAs(UnmanagedType.U4)] uint dwScanningMode,
            [MarshalAs(UnmanagedType.U4)] uint dwCleaningMode,
            [MarshalAs(UnmanagedType.U4)] uint dwScanTimeout,
            [MarshalAs(UnmanagedType.U4)] uint dwUserValue,
            ref uint pdwObjectID,
            ref KAV_RESULT pResult);

        [DllImport("kave7.dll", EntryPoint = "kavef08")]
        private static extern int kavef08(
            [MarshalAs(UnmanagedType.U4)] CRITICAL_AREA_TYPE enCriticalAreaType,
            [MarshalAs(UnmanagedType.U4)] uint dwScanPriority,
            [MarshalAs(UnmanagedType.U4)] uint dwScanningMode,
            [MarshalAs(UnmanagedType.U4)] uint dwCleaningMode,
            [MarshalAs(UnmanagedType.U4)] uint dwScanTimeout,
            [MarshalAs(UnmanagedType.U4)] uint dwUserValue,
            ref uint pdwObjectID,
            ref KAV_RESULT pResult);

        [DllImport("kave7.dll", EntryPoint = "kavef11")]
        private static extern int kavef11(ref uint pVersionHigh, ref uint pVersionLow);

        /// <summary>
        /// A ref to a non-blittable struct is marshalled in and out, so the engine's changes to
        /// KeyFileName and the date fields reach the managed copy.
        /// </summary>
        [DllImport("kave7.dll", EntryPoint = "kavef12")]
        private static extern int kavef12(ref KAV_LICENSE_INFO pLicenseInfo);

        [DllImport("kave7.dll", EntryPoint = "kavef14")]
        private static extern int kavef14(ref KAV_DATABASES_INFO pDatabasesInfo);

        [DllImport("kave7.dll", EntryPoint = "kavef15")]
        private static extern int kavef15();

        [DllImport("kave7.dll", EntryPoint = "kavef16")]
        private static extern int kavef16(
            [MarshalAs(UnmanagedType.LPWStr)] string pDatabasesPath);

        /// <summary>
        /// dwBufLen states the buffer size and pdwBufLen is passed by pointer. The ref
        /// Win32OutString hands over a pointer to its inline 260-char UTF-16 buffer.
        /// </summary>
        [DllImport("kave7.dll", EntryPoint = "kavef18", CharSet = CharSet.Unicode)]
        private static extern int kavef18(
            [MarshalAs(UnmanagedType.U4)] uint dwBufLen,
            ref Win32OutString pBuf,
            ref uint pdwBufLen);

        [DllImport("kave7.dll", EntryPoint = "kavef20")]
        private static extern int kavef20(
            [MarshalAs(UnmanagedType.LPWStr)] string pTempFolder);

        [DllImport("kave7.dll", EntryPoint = "kavef22", CharSet = CharSet.Unicode)]
        private static extern int kavef22(
            [MarshalAs(UnmanagedType.U4)] uint dwBufLen,
            ref Win32OutString pBuf,
            ref uint pdwBufLen);

        [DllImport("kave7.dll", EntryPoint = "kavef24")]
        private static extern int kavef24(
            [MarshalAs(UnmanagedType.U4)] uint dwQueueLength);

        [DllImport("kave7.dll", EntryPoint = "kavef25")]
        private static extern int kavef25(ref uint pdwQueueLength);

        [DllImport("kave7.dll", EntryPoint = "kavef26")]
        private static extern int kavef26(
            [MarshalAs(UnmanagedType.U4)] uint dwScannersCount);

        [DllImport("kave7.dll", EntryPoint = "kavef27")]
        private static extern int kavef27(ref uint pdwScannersCount);

        [DllImport("kave7.dll", EntryPoint = "kavef28")]
        private static extern int kavef28(
            [MarshalAs(UnmanagedType.U4)] uint dwScanningThreadsCount);

        [DllImport("kave7.dll", EntryPoint = "kavef29")]
        private static extern int kavef29(ref uint pdwScanningThreadsCount);

        [DllImport("kave7.dll", EntryPoint = "kavef30")]
        private static extern int kavef30();

        [DllImport("kave7.dll", EntryPoint = "kavef31")]
        private static extern int kavef31();

        [DllImport("kave7.dll", EntryPoint = "kavef32")]
        private static extern int kavef32([MarshalAs(UnmanagedType.U4)] uint dwObjectID);

        /// <summary>
        /// AsAny marshals the boxed struct by its field layout as a pointer to a native copy.
        /// Without [In, Out] this copy is input only, so any engine writes to it are not seen.
        /// </summary>
        [DllImport("kave7.dll", EntryPoint = "kavef33")]
        private static extern int kavef33(
            [MarshalAs(UnmanagedType.U4)] MONITOR_TYPE enMonitorType,
            [MarshalAs(UnmanagedType.AsAny)] object pSettings,
            [MarshalAs(UnmanagedType.FunctionPtr)] CallbackType pfnUserCallback);

        [DllImport("kave7.dll", EntryPoint = "kavef35")]
        private static extern int kavef35(
            [MarshalAs(UnmanagedType.U4)] MONITOR_TYPE enMonitorType);

        /// <summary>
        /// As with kavef33, the settings travel in only.
        /// </summary>
        [DllImport("kave7.dll", EntryPoint = "kavef36")]
        private static extern int kavef36(
            [MarshalAs(UnmanagedType.U4)] MONITOR_TYPE enMonitorType,
            [MarshalAs(UnmanagedType.AsAny)] object pSettings);

        /// <summary>
        /// [In, Out] makes the marshaller copy the native block back into the same boxed object
        /// after the call. kaveGetMonitorSettings relies on this to read the engine's values.
        /// </summary>
        [DllImport("kave7.dll", EntryPoint = "kavef37")]
        private static extern int kavef37(
            [MarshalAs(UnmanagedType.U4)] MONITOR_TYPE enMonitorType,
            [In, Out, MarshalAs(UnmanagedType.AsAny)] object pSettings,
            [MarshalAs(UnmanagedType.Bool)] bool bAllocStringBuffers);

        /// <summary>
        /// UnmanagedType.Bool is the 4-byte Win32 BOOL, not a 1-byte bool.
        /// </summary>
        [DllImport("kave7.dll", EntryPoint = "kavef38")]
        private static extern int kavef38(
            [MarshalAs(UnmanagedType.Bool)] bool bEnable);

        [DllImport("kave7.dll", EntryPoint = "kavef39")]
        private static extern int kavef39(
            [MarshalAs(UnmanagedType.Bool)] ref bool pbEnabled);

        /// <summary>
        /// Unlike kavef18 and kavef22, the buffer comes before its length here and no length is
        /// written back.
        /// </summary>
        [DllImport("kave7.dll", EntryPoint = "kavef40")]
        private static extern int kavef40(
            [MarshalAs(UnmanagedType.LPWStr)] string pVirusName,
            ref Win32OutString pCategory,
            [MarshalAs(UnmanagedType.U4)] uint dwCategoryBufLen);

        #endregion
        #region Methods

        /// Library initialization
        public static int kaveInitialize(string pTempFolder, string pDatabasesPath,
            KAV_SCANNER_HOST_TYPE enScannerHostType, uint dwOutprocScannersCount,
            uint dwScanningThreadsCount, uint dwQueueLength, CallbackType pfnUserCallback)
        {
            // The callback passed here follows the same lifetime rule as in kavef01; the int
            // result is returned as is.
            return kavef01(
                pTempFolder,
                pDatabasesPath,
                enScannerHostType,
                dwOutprocScannersCount,
                dwScanningThreadsCount,
                dwQueueLength,
                pfnUserCallback
                );
        }

        /// Library deinitialization
        public static int kaveUninitialize()
        {
            return kavef03();
        }

        /// File scanning
        public static int kaveScanFile(
            string pScanFileName,
            uint dwScanPriority, uint dwScanningMode, uint dwCleaningMode,
            uint dwScanTimeout, uint dwUserValue,
            ref uint pdwObjectID, ref KAV_RESULT pResult)
        {
            // On return the engine has filled pdwObjectID and pResult through the refs, and the
            // int result comes back unchanged.
            return kavef04(
                pScanFileName,
                dwScanPriority,
                dwScanningMode,
                 dwCleaningMode,
                dwScanTimeout,
                dwUserValue,
                ref pdwObjectID,
                ref pResult);
        }

        /// Stream scanning in memory
        public static int kaveScanStream(
            IStream pIStream,
            uint dwScanPriority, uint dwScanningMode, uint dwCleaningMode,
            uint dwScanTimeout, uint dwUserValue,
            ref uint pdwObjectID, ref KAV_RESULT pResult)
        {
            // The caller keeps ownership of pIStream; it is passed to the engine as a COM
            // interface pointer.
            return kavef06(
                pIStream,
                dwScanPriority,
                dwScanningMode,
                dwCleaningMode,
                dwScanTimeout,
                dwUserValue,
                ref pdwObjectID,
                ref pResult);
        }

        /// Scanning critical areas in memory
        public static int kaveScanCriticalArea(
            CRITICAL_AREA_TYPE enCriticalAreaType,
            uint dwScanPriority, uint dwScanningMode, uint dwCleaningMode,
            uint dwScanTimeout, uint dwUserValue,
            ref uint pdwObjectID, ref KAV_RESULT pResult)
        {
            // Same parameter order as kaveScanFile, with the critical-area type in place of a
            // path.
            return kavef08(
                enCriticalAreaType,
                dwScanPriority,
                dwScanningMode,
                dwCleaningMode,
                dwScanTimeout,
                dwUserValue,
                ref pdwObjectID,
                ref pResult);
        }

        /// Current SDK version
        public static int kaveGetVersion(ref uint pVersionHigh, ref uint pVersionLow)
        {
            // Both halves of the version are written through the refs, and the int result is
            // returned separately.
            return kavef11(ref pVersionHigh, ref pVersionLow);
        }

        /// Information about license key file
        public static int kaveGetLicenseInfo(ref KAV_LICENSE_INFO pLicenseInfo)
        {
            // The marshaller copies pLicenseInfo in before the call and back out after it, so its
            // fields hold the engine's values afterwards.
            return kavef12(ref pLicenseInfo);
        }

        /// Information about virus databases: update date and number of malware entries
        public static int kaveGetDatabasesInfo(ref KAV_DATABASES_INFO pDatabasesInfo)
        {
            return kavef14(ref pDatabasesInfo);
        }

        /// Reload virus databases
        public static int kaveReloadDatabases()
        {
            return kavef15();
        }

        /// Change path to virus databases
        public static int kaveSetDatabasesPath(string pDatabasesPath)
        {
            return kavef16(pDatabasesPath);
        }

        /// Get full path to virus databases
        public static int kaveGetDatabasesPath(
            ref string pBuf)
        {
            // 260 equals the SizeConst of Win32OutString, so the size reported to the engine
            // matches the inline buffer.
            uint len = 260;
            // Starting from the empty string, the buffer is marshalled in as zeros, so if the
            // engine writes nothing the value read back is empty.
            Win32OutString tempBuffer = new Win32OutString() { Value = string.Empty };

            // Whatever the engine writes to len stays in this local; only the string reaches the
            // caller.
            int ret = kavef18(260, ref tempBuffer, ref len);
            // This copy is made whatever ret holds, and the marshaller reads the buffer up to its
            // first null char.
            pBuf = tempBuffer.Value;
            return ret;
        }

        /// Change temp folder
        public static int kaveSetTempFolder(string pTempFolder)
        {
            return kavef20(pTempFolder);
        }

        /// Get full path to temp folder
        public static int kaveGetTempFolder(
            ref string pBuf)
        {
            uint len = 260;
            Win32OutString tempBuffer = new Win32OutString() { Value = string.Empty };

            // This follows the same pattern as kaveGetDatabasesPath: a 260-char buffer, a length
            // kept local, and the text copied out regardless of ret.
            int ret = kavef22(260, ref tempBuffer, ref len);
            pBuf = tempBuffer.Value;
            return ret;
        }

        /// Change queue length
        public static int kaveSetQueueLen(uint dwQueueLength)
        {
            return kavef24(dwQueueLength);
        }

        /// Get queue length
        public static int kaveGetQueueLen(ref uint pdwQueueLength)
        {
            return kavef25(ref pdwQueueLength);
        }

        /// Change number of scanners in the scanner pool
        public static int kaveSetScannersCount(uint dwScannersCount)
        {
            return kavef26(dwScannersCount);
        }

        /// Get number of scanners in the scanner pool
        public static int kaveGetScannersCount(ref uint pdwScannersCount)
        {
            return kavef27(ref pdwScannersCount);
        }

        /// Change number of scanning threads
        ///             (for detecting threads)
        public static int kaveSetScanningThreadsCount(uint dwScanningThreadsCount)
        {
            // This overload takes the count by value and sets it through kavef28.
            return kavef28(dwScanningThreadsCount);
        }

        /// Get number of scanning threads
        ///             (for detecting threads)
        public static int kaveSetScanningThreadsCount(
            ref uint pdwScanningThreadsCount)
        {
            // Overload resolution picks this one when the argument is passed with ref. It reads
            // the current count into pdwScanningThreadsCount through kavef29.
            return kavef29(ref pdwScanningThreadsCount);
        }

        /// Wait for scan completion
        public static int kaveWaitForAllScan()
        {
            return kavef30();
        }

        /// Cancel all scans
        public static int kaveCancelAllScan()
        {
            return kavef31();
        }

        /// Cancel the specified scan
        public static int kaveCancelScan(uint dwObjectID)
        {
            // dwObjectID is an object ID of the same kind that the scan calls write to
            // pdwObjectID.
            return kavef32(dwObjectID);
        }

        /// Load monitor component
        public static int kaveLoadMonitor<T>(MONITOR_TYPE enMonitorType,
            T pSettings,
            CallbackType pfnUserCallback) where T : struct
        {
            // pSettings is the monitor's whole settings struct, such as
            // KAV_FILE_MONITOR_SETTINGSW, and the engine reads all of it.
            return kavef33(enMonitorType, pSettings, pfnUserCallback);
        }

        /// Unload monitor component
        public static int kaveUnloadMonitor(MONITOR_TYPE enMonitorType)
        {
            return kavef35(enMonitorType);
        }

        /// Change monitor settings
        public static int kaveSetMonitorSettings<T>(MONITOR_TYPE enMonitorType,
            T pSettings) where T : struct
        {
            // pSettings is boxed into an object for the AsAny parameter and travels in only, so
            // the caller's struct is never updated by this call.
            return kavef36(enMonitorType, pSettings);
        }

        /// Get monitor settings
        public static int kaveGetMonitorSettings<T>(MONITOR_TYPE enMonitorType,
            ref T pSettings) where T : struct
        {
            // Always requests engine-allocated string buffers. The engine fills the whole settings
            // struct, so it goes boxed and comes back from the box.
            object settings = pSettings;
            // Because of [In, Out], the caller's field values are copied in first, and the
            // engine's values are copied back into the same box.
            int ret = kavef37(enMonitorType, settings, true);
            // Unboxing copies the updated fields from the box into the caller's ref variable; the
            // cast always matches, since the box was made from a T.
            pSettings = (T)settings;
            return ret;
        }

        /// Enable or disable automatic reloading of databases from custom directories
        public static int kaveEnableAutoReload(bool bEnable)
        {
            return kavef38(bEnable);
        }

        /// Check if automatic reloading of databases from custom directories is enabled
        public static int kaveIsEnabledAutoReload(ref bool pbEnabled)
        {
            // The engine writes a 4-byte BOOL, which the marshaller turns back into pbEnabled.
            return kavef39(ref pbEnabled);
        }

        /// <summary>
        /// The engine's text for pVirusName is returned through pCategory, and the native int
        /// result is returned. pCategory is assigned even when the result signals failure.
        /// </summary>
        public static int kaveGetMalwareCategory(string pVirusName, ref string pCategory)
        {
            // Tells the engine the category buffer holds 260 chars, the SizeConst of
            // Win32OutString, as kaveGetDatabasesPath does.
            Win32OutString tempBuffer = new Win32OutString() { Value = string.Empty };

            // The length goes in by value, so no count comes back; the text ends at the first null
            // in the buffer.
            int ret = kavef40(pVirusName, ref tempBuffer, 260);
            pCategory = tempBuffer.Value;
            return ret;
        }

        #endregion

        /// <summary>
        /// Passing this struct by ref gives native code a pointer to a 260-char UTF-16 inline
        /// buffer (520 bytes). On input, ByValTStr truncates the value to 259 chars plus the
        /// terminator.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Win32OutString
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string Value;
        }
    }
}
