/*
 * Tests the KaveFunctions wrapper against real files. Each test gets its own temporary folder,
 * whose databases subfolder holds main.sig with two signatures, and most tests first start the
 * engine on that folder. One shared callback records every event into a list and then returns
 * whatever the replaceable answer delegate gives, so a test can steer the engine while a scan is
 * running. The asserts treat a status of 0 as success and anything else as refusal. Dispose shuts
 * the engine down and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using KAVSDK7;
using Xunit;

public class KaveFunctionsTests : IDisposable
{
    /// <summary>
    /// Each line holds a name, a category and a pattern, separated by tabs. The category test reads
    /// Worm back for Test.Beta, and the databases-info test counts 2 entries.
    /// </summary>
    const string Signatures = "Test.Alpha\tTrojan\tALPHA-SIGNATURE\nTest.Beta\tWorm\tBETA-SIGNATURE\n";

    /// <summary>
    /// A fresh Guid gives every test instance its own folder, so tests never share files.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    readonly string databases;
    /// <summary>
    /// Keeps every callback argument except Param and MonitorID, in the order the tests compare
    /// tuples.
    /// </summary>
    readonly List<(uint Event, string ObjectName, string VirusName, uint UserValue, uint ObjectID)> events =
        new List<(uint, string, string, uint, uint)>();
    /// <summary>
    /// Held in a field, like Program.Callback, so one delegate instance stays reachable for the
    /// whole test.
    /// </summary>
    readonly CallbackType callback;
    /// <summary>
    /// Default reply for every event. Tests replace it to cancel or skip objects, or to call back
    /// into the engine.
    /// </summary>
    Func<uint, uint, CALLBACK_RESULT> answer = (ev, id) => CALLBACK_RESULT.CLBK_OK;
    /// <summary>
    /// objectId and result receive the ref outputs of Scan and of the direct calls, so later
    /// asserts can compare ids across scans.
    /// </summary>
    uint objectId;
    KAV_RESULT result;

    public KaveFunctionsTests()
    {
        databases = Directory.CreateDirectory(Path.Combine(folder, "databases")).FullName;
        File.WriteAllText(Path.Combine(databases, "main.sig"), Signatures);
        // Reads answer at the moment of each event, so assigning a new delegate mid-test changes
        // the reply from the next event on.
        callback = (ev, param, name, virus, user, id, monitor) =>
        {
            events.Add((ev, name, virus, user, id));
            return answer(ev, id);
        };
    }

    public void Dispose()
    {
        // Runs even if the test never started the engine or already stopped it; the nonzero status
        // in that case is ignored.
        KaveFunctions.kaveUninitialize();
        Directory.Delete(folder, true);
    }

    int Initialize(string databasesPath) =>
        KaveFunctions.kaveInitialize(Path.GetTempPath(), databasesPath, KAV_SCANNER_HOST_TYPE.KAV_SHT_INPROC, 1, 2, 3, callback);

    string WriteFile(string name, string text)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Asserts a zero status first, so a refused call fails the test instead of returning a stale
    /// result.
    /// </summary>
    KAV_RESULT Scan(string path, uint cleaningMode = KaveConstants.KAV_SKIP, uint userValue = 0)
    {
        Assert.Equal(0, KaveFunctions.kaveScanFile(path, 0, 0, cleaningMode, 0, userValue, ref objectId, ref result));
        return result;
    }

    [Fact]
    public void InitializeLoadsTheFolderAndUninitializeEndsTheEngine()
    {
        Assert.Equal(0, Initialize(databases));
        // A second start while the engine is running is refused, and so is a second stop.
        Assert.NotEqual(0, Initialize(databases));
        Assert.Equal(0, KaveFunctions.kaveUninitialize());
        Assert.NotEqual(0, KaveFunctions.kaveUninitialize());
        Assert.NotEqual(0, Initialize(Path.Combine(folder, "missing")));
    }

    [Fact]
    public void ScanFileReportsTheVirusToTheCallback()
    {
        Assert.Equal(0, Initialize(databases));
        // The signature sits in the middle of other text and is still expected to be found.
        string infected = WriteFile("infected.txt", "head BETA-SIGNATURE tail");
        Assert.Equal(KAV_RESULT.KAV_S_R_INFECTED, Scan(infected, userValue: 42));
        Assert.NotEqual(0u, objectId);
        // The begin event carries no virus name but does carry the caller's user value, 42, and
        // the same object id that the scan returned.
        Assert.Contains((KaveConstants.EVENT_OBJECT_BEGIN, infected, (string)null, 42u, objectId), events);
        Assert.Contains((KaveConstants.EVENT_DETECT, infected, "Test.Beta", 42u, objectId), events);

        uint infectedId = objectId;
        events.Clear();
        Assert.Equal(KAV_RESULT.KAV_S_R_CLEAN, Scan(WriteFile("clean.txt", "nothing here")));
        // Each scan is expected to get a new object id.
        Assert.NotEqual(infectedId, objectId);
        Assert.DoesNotContain(events, e => e.Event == KaveConstants.EVENT_DETECT);
        // Under KAV_SKIP the infected file must still exist after the scan.
        Assert.True(File.Exists(infected));
    }

    [Fact]
    public void ScanFileThatCannotBeOpenedIsAccessDenied()
    {
        Assert.Equal(0, Initialize(databases));
        // A file that cannot be opened still gives status 0; the failure shows only in the result.
        Assert.Equal(KAV_RESULT.KAV_S_R_ACCESSDENIED, Scan(Path.Combine(folder, "missing.txt")));
    }

    [Fact]
    public void ScanFileWithDeleteRemovesTheInfectedFile()
    {
        Assert.Equal(0, Initialize(databases));
        string infected = WriteFile("infected.txt", "ALPHA-SIGNATURE");
        // With KAV_DELETE the result is DISINFECTED rather than INFECTED, and a deleted event
        // names the signature.
        Assert.Equal(KAV_RESULT.KAV_S_R_DISINFECTED, Scan(infected, KaveConstants.KAV_DELETE));
        Assert.False(File.Exists(infected));
        Assert.Contains(events, e => e.Event == KaveConstants.EVENT_DELETED && e.VirusName == "Test.Alpha");
    }

    [Fact]
    public void CallbackAnswersCancelAndSkipTheObject()
    {
        Assert.Equal(0, Initialize(databases));
        string infected = WriteFile("infected.txt", "ALPHA-SIGNATURE");
        // Cancelling at the detect event gives CANCELED. Skipping from the first event on gives
        // SKIPPED.
        answer = (ev, id) => ev == KaveConstants.EVENT_DETECT ? CALLBACK_RESULT.CLBK_CANCEL_OBJECT : CALLBACK_RESULT.CLBK_OK;
        Assert.Equal(KAV_RESULT.KAV_S_R_CANCELED, Scan(infected));
        answer = (ev, id) => CALLBACK_RESULT.CLBK_SKIP_OBJECT;
        Assert.Equal(KAV_RESULT.KAV_S_R_SKIPPED, Scan(infected));
    }

    [Fact]
    public void ScanStreamFindsTheSignatureInItsBytes()
    {
        Assert.Equal(0, Initialize(databases));
        // The signature is copied into an otherwise zeroed 10000-byte buffer.
        var bytes = new byte[10000];
        System.Text.Encoding.ASCII.GetBytes("ALPHA-SIGNATURE").CopyTo(bytes, 4090);
        // Even with KAV_DELETE a stream stays INFECTED, and its events carry a null object name.
        Assert.Equal(0, KaveFunctions.kaveScanStream(new ByteStream(bytes), 0, 0, KaveConstants.KAV_DELETE, 0, 7, ref objectId, ref result));
        Assert.Equal(KAV_RESULT.KAV_S_R_INFECTED, result);
        Assert.Contains((KaveConstants.EVENT_DETECT, (string)null, "Test.Alpha", 7u, objectId), events);
    }

    [Fact]
    public void GetVersionGivesTheEngineVersion()
    {
        // low starts at 1, so the expected 0 shows the call really wrote it. No engine start is
        // needed here.
        uint high = 0, low = 1;
        Assert.Equal(0, KaveFunctions.kaveGetVersion(ref high, ref low));
        Assert.Equal((7u, 0u), (high, low));
    }

    [Fact]
    public void GetLicenseInfoIsRefused()
    {
        Assert.Equal(0, Initialize(databases));
        var info = new KAV_LICENSE_INFO();
        Assert.NotEqual(0, KaveFunctions.kaveGetLicenseInfo(ref info));
    }

    [Fact]
    public void GetDatabasesInfoCountsAndDatesTheSignatures()
    {
        Assert.Equal(0, Initialize(databases));
        var info = new KAV_DATABASES_INFO();
        Assert.Equal(0, KaveFunctions.kaveGetDatabasesInfo(ref info));
        DateTime written = File.GetLastWriteTime(Path.Combine(databases, "main.sig"));
        Assert.Equal(2u, info.m_dwNumberOfViruses);
        // The file time is cut to whole seconds, because the struct holds nothing finer; both
        // sides use local time.
        Assert.Equal(new DateTime(written.Year, written.Month, written.Day, written.Hour, written.Minute, written.Second),
            new DateTime((int)info.m_dwLastUpdateYear, (int)info.m_dwLastUpdateMonth, (int)info.m_dwLastUpdateDay,
                (int)info.m_dwLastUpdateHour, (int)info.m_dwLastUpdateMinute, (int)info.m_dwLastUpdateSecond));
    }

    [Fact]
    public void SetDatabasesPathTakesEffectAtReload()
    {
        Assert.Equal(0, Initialize(databases));
        string other = Directory.CreateDirectory(Path.Combine(folder, "other")).FullName;
        File.WriteAllText(Path.Combine(other, "new.sig"), "Test.Gamma\tAdware\tGAMMA-SIGNATURE\n");
        string gamma = WriteFile("gamma.txt", "GAMMA-SIGNATURE");
        // A missing folder is refused. The accepted path is reported back at once, but scans keep
        // the old signatures until the databases are reloaded.
        Assert.NotEqual(0, KaveFunctions.kaveSetDatabasesPath(Path.Combine(folder, "missing")));
        Assert.Equal(0, KaveFunctions.kaveSetDatabasesPath(other));
        string path = null;
        Assert.Equal(0, KaveFunctions.kaveGetDatabasesPath(ref path));
        Assert.Equal(other, path);
        Assert.Equal(KAV_RESULT.KAV_S_R_CLEAN, Scan(gamma));

        events.Clear();
        Assert.Equal(0, KaveFunctions.kaveReloadDatabases());
        // The reload must raise exactly two events, started then finished, in that order.
        Assert.Equal(new[] { KaveConstants.EVENT_RELOAD_DATABASES_STARTED, KaveConstants.EVENT_RELOAD_DATABASES_FINISHED },
            events.ConvertAll(e => e.Event));
        Assert.Equal(KAV_RESULT.KAV_S_R_INFECTED, Scan(gamma));
    }

    [Fact]
    public void SetTempFolderIsReadBack()
    {
        Assert.Equal(0, Initialize(databases));
        Assert.Equal(0, KaveFunctions.kaveSetTempFolder(folder));
        string path = null;
        Assert.Equal(0, KaveFunctions.kaveGetTempFolder(ref path));
        Assert.Equal(folder, path);
    }

    [Fact]
    public void CountsAreSetAndReadBack()
    {
        Assert.Equal(0, Initialize(databases));
        uint queue = 0, scanners = 0, threads = 0;
        // Distinct values, so a count read back from the wrong setting would not match.
        Assert.Equal(0, KaveFunctions.kaveSetQueueLen(10));
        Assert.Equal(0, KaveFunctions.kaveSetScannersCount(20));
        Assert.Equal(0, KaveFunctions.kaveSetScanningThreadsCount(30));
        Assert.Equal(0, KaveFunctions.kaveGetQueueLen(ref queue));
        Assert.Equal(0, KaveFunctions.kaveGetScannersCount(ref scanners));
        Assert.Equal(0, KaveFunctions.kaveSetScanningThreadsCount(ref threads));
        Assert.Equal((10u, 20u, 30u), (queue, scanners, threads));
    }

    [Fact]
    public void AutoReloadPicksUpANewDatabaseFileAtTheNextScan()
    {
        Assert.Equal(0, Initialize(databases));
        bool enabled = false;
        Assert.Equal(0, KaveFunctions.kaveEnableAutoReload(true));
        Assert.Equal(0, KaveFunctions.kaveIsEnabledAutoReload(ref enabled));
        Assert.True(enabled);
        string added = Path.Combine(databases, "added.sig");
        File.WriteAllText(added, "Test.Delta\tSpyware\tDELTA-SIGNATURE\n");
        // Sets the new file's write time one second past main.sig's, so it is strictly later
        // whatever the file system's time resolution. The next scan then detects Delta with no
        // explicit reload.
        File.SetLastWriteTimeUtc(added, File.GetLastWriteTimeUtc(Path.Combine(databases, "main.sig")).AddSeconds(1));
        Assert.Equal(KAV_RESULT.KAV_S_R_INFECTED, Scan(WriteFile("delta.txt", "DELTA-SIGNATURE")));
    }

    [Fact]
    public void GetMalwareCategoryOfALoadedName()
    {
        Assert.Equal(0, Initialize(databases));
        string category = null;
        Assert.Equal(0, KaveFunctions.kaveGetMalwareCategory("Test.Beta", ref category));
        Assert.Equal("Worm", category);
        // An unknown name is refused and sets the category to an empty string, replacing the
        // earlier Worm.
        Assert.NotEqual(0, KaveFunctions.kaveGetMalwareCategory("Test.Unknown", ref category));
        Assert.Equal("", category);
    }

    [Fact]
    public void CancelScanFromTheCallbackEndsThatScan()
    {
        Assert.Equal(0, Initialize(databases));
        string clean = WriteFile("clean.txt", "nothing here");
        // The callback cancels the scan of the object it is being told about, using the id from
        // the event.
        answer = (ev, id) => { Assert.Equal(0, KaveFunctions.kaveCancelScan(id)); return CALLBACK_RESULT.CLBK_OK; };
        Assert.Equal(KAV_RESULT.KAV_S_R_CANCELED, Scan(clean));
        Assert.Equal(0, KaveFunctions.kaveWaitForAllScan());
        // Once every scan has finished, cancelling that object's id is refused.
        Assert.NotEqual(0, KaveFunctions.kaveCancelScan(objectId));
        // Cancelling all scans from inside the callback also ends the current scan as CANCELED.
        answer = (ev, id) => { Assert.Equal(0, KaveFunctions.kaveCancelAllScan()); return CALLBACK_RESULT.CLBK_OK; };
        Assert.Equal(KAV_RESULT.KAV_S_R_CANCELED, Scan(clean));
    }

    [Fact]
    public void ScanCriticalAreaIsNotScanned()
    {
        Assert.Equal(0, Initialize(databases));
        // A critical-area request succeeds and gets an object id, but its result is NONSCANNED.
        Assert.Equal(0, KaveFunctions.kaveScanCriticalArea(CRITICAL_AREA_TYPE.SYSTEM_MEMORY, 0, 0, KaveConstants.KAV_SKIP, 0, 0, ref objectId, ref result));
        Assert.NotEqual(0u, objectId);
        Assert.Equal(KAV_RESULT.KAV_S_R_NONSCANNED, result);
    }

    [Fact]
    public void MonitorsKeepTheirWholeSettingsWhileLoaded()
    {
        Assert.Equal(0, Initialize(databases));
        // The header gives the size of the whole file-monitor struct, as measured by
        // Marshal.SizeOf.
        var header = new KAV_MONITOR_SETTINGS { dwSettingsStructSize = (uint)Marshal.SizeOf(typeof(KAV_FILE_MONITOR_SETTINGSW)), enType = MONITOR_TYPE.FILE_MONITOR };
        var settings = new KAV_FILE_MONITOR_SETTINGSW
        {
            s = header, dwScanningMode = 1, dwCleaningMode = KaveConstants.KAV_DELETE, dwTimeout = 30, dwSizeLimitMB = 8,
            pExcludeMask = "*.log", pIncludeMask = "*.exe"
        };
        var read = new KAV_FILE_MONITOR_SETTINGSW { s = header };
        // Reading settings before the monitor is loaded is refused, and loading the same monitor
        // twice is refused too.
        Assert.NotEqual(0, KaveFunctions.kaveGetMonitorSettings(MONITOR_TYPE.FILE_MONITOR, ref read));
        Assert.Equal(0, KaveFunctions.kaveLoadMonitor(MONITOR_TYPE.FILE_MONITOR, settings, callback));
        Assert.NotEqual(0, KaveFunctions.kaveLoadMonitor(MONITOR_TYPE.FILE_MONITOR, settings, callback));
        Assert.Equal(0, KaveFunctions.kaveGetMonitorSettings(MONITOR_TYPE.FILE_MONITOR, ref read));
        // Struct equality compares every field, strings included, so the masks must come back
        // unchanged.
        Assert.Equal(settings, read);

        settings.dwTimeout = 60;
        settings.pIncludeMask = "*.dll";
        // A fresh read struct, so values left over from the earlier read cannot make the test
        // pass.
        read = new KAV_FILE_MONITOR_SETTINGSW { s = header };
        Assert.Equal(0, KaveFunctions.kaveSetMonitorSettings(MONITOR_TYPE.FILE_MONITOR, settings));
        Assert.Equal(0, KaveFunctions.kaveGetMonitorSettings(MONITOR_TYPE.FILE_MONITOR, ref read));
        Assert.Equal(settings, read);
        Assert.Equal(0, KaveFunctions.kaveUnloadMonitor(MONITOR_TYPE.FILE_MONITOR));
        // After unloading, the settings can no longer be read.
        Assert.NotEqual(0, KaveFunctions.kaveGetMonitorSettings(MONITOR_TYPE.FILE_MONITOR, ref read));

        // The POP3 monitor uses its own struct type and header size, and it loads alongside the
        // unloaded file monitor.
        var pop3Header = new KAV_MONITOR_SETTINGS { dwSettingsStructSize = (uint)Marshal.SizeOf(typeof(KAV_POP3_MONITOR_SETTINGS)), enType = MONITOR_TYPE.POP3_MONITOR };
        var pop3 = new KAV_POP3_MONITOR_SETTINGS { s = pop3Header, dwTimeout = 5, bOnlyIncomingMail = true };
        var pop3Read = new KAV_POP3_MONITOR_SETTINGS { s = pop3Header };
        Assert.Equal(0, KaveFunctions.kaveLoadMonitor(MONITOR_TYPE.POP3_MONITOR, pop3, callback));
        Assert.Equal(0, KaveFunctions.kaveGetMonitorSettings(MONITOR_TYPE.POP3_MONITOR, ref pop3Read));
        Assert.Equal(pop3, pop3Read);
    }

    /// An IStream over a byte array: the wrapper leaves wrapping a stream to its caller.
    class ByteStream : IStream
    {
        /// <summary>
        /// The MemoryStream's position advances with each Read, so the engine gets the bytes in
        /// order. Every other member throws NotSupportedException.
        /// </summary>
        readonly MemoryStream stream;
        public ByteStream(byte[] bytes) { stream = new MemoryStream(bytes); }
        /// <summary>
        /// Fills pv from index 0 with up to cb bytes and writes the count actually read to pcbRead;
        /// the count is 0 once the array is used up.
        /// </summary>
        public void Read(byte[] pv, int cb, IntPtr pcbRead) => Marshal.WriteInt32(pcbRead, stream.Read(pv, 0, cb));
        public void Write(byte[] pv, int cb, IntPtr pcbWritten) => throw new NotSupportedException();
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) => throw new NotSupportedException();
        public void SetSize(long libNewSize) => throw new NotSupportedException();
        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => throw new NotSupportedException();
        public void Commit(int grfCommitFlags) => throw new NotSupportedException();
        public void Revert() => throw new NotSupportedException();
        public void LockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
        public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag) => throw new NotSupportedException();
        public void Clone(out IStream ppstm) => throw new NotSupportedException();
    }
}
