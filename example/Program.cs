/*
 * Scans each file named on the command line against a databases folder and prints one line per
 * file. Main starts the engine once with the system temp path and the given folder, scans the
 * files one by one, then shuts the engine down. Detections come in through OnEvent, which the
 * engine calls during each scan. Exit code 2 means no arguments and 1 means the engine did not
 * start; otherwise it is 0, even if some scans failed.
 */
using System;
using System.IO;
using KAVSDK7;

/// Scans the files it is given against the signatures of a databases folder:
/// mono Example.exe <databases folder> <file>...
static class Program
{
    // Kept referenced for as long as the engine may call it.
    static readonly CallbackType Callback = OnEvent;

    /// <summary>
    /// Prints only detection events and returns CLBK_OK for every event, so no object is skipped or
    /// cancelled from here.
    /// </summary>
    static CALLBACK_RESULT OnEvent(uint Event, uint Param, string ObjectName, string VirusName,
        uint UserValue, uint ObjectID, uint MonitorID)
    {
        if (Event == KaveConstants.EVENT_DETECT)
            Console.WriteLine("detected {0} in {1}", VirusName, ObjectName);
        return CALLBACK_RESULT.CLBK_OK;
    }

    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Example.exe <databases folder> <file>...");
            return 2;
        }
        // Passes the static field, not a new delegate made from OnEvent, so the engine gets the
        // instance that stays referenced.
        int status = KaveFunctions.kaveInitialize(Path.GetTempPath(), args[0],
            KAV_SCANNER_HOST_TYPE.KAV_SHT_INPROC, 1, 1, 1, Callback);
        if (status != 0)
        {
            Console.WriteLine("kaveInitialize failed: status {0}", status);
            return 1;
        }
        // Starts at 1 because args[0] is the databases folder; with only that argument the engine
        // starts and stops without scanning.
        for (int i = 1; i < args.Length; i++)
        {
            uint objectId = 0;
            KAV_RESULT result = KAV_RESULT.KAV_S_R_CLEAN;
            // KAV_SKIP reports infected files but leaves them in place, while KAV_DELETE would
            // remove them.
            status = KaveFunctions.kaveScanFile(args[i], 0, 0, KaveConstants.KAV_SKIP, 0, 0, ref objectId, ref result);
            if (status != 0)
                Console.WriteLine("{0}: kaveScanFile failed: status {1}", args[i], status);
            else
                Console.WriteLine("{0}: {1}", args[i], result);
        }
        KaveFunctions.kaveUninitialize();
        return 0;
    }
}
