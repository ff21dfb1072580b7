using System.Diagnostics;
using System.Threading;
using HarmonyLib;
using AsyncSave.Config;
using AsyncSave.Profile;
using AsyncSave.Snapshot;
using Log = AsyncSave.Util.Log;

namespace AsyncSave.Patches
{
    /// <summary>
    /// Wraps ZNet.SaveWorldThread.
    ///
    /// Prefix: wait for the snapshot; if there is none to write, skip the vanilla body.
    ///         Otherwise take the save gate and reset the write statistics.
    /// Finalizer: release the gate, log the write and rethrow what the write threw.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorldThread))]
    internal static class SaveWorldThreadPatch
    {
        // Below this a backup check that wrote nothing is not worth mentioning in the log.
        private const float BackupCheckNoteMs = 100f;

        // FileHelpers.FileSource values this log distinguishes.
        private const FileHelpers.FileSource CloudSource = (FileHelpers.FileSource)4;
        private const FileHelpers.FileSource LocalSource = (FileHelpers.FileSource)2;
        private const FileHelpers.FileSource LegacyFolderSource = (FileHelpers.FileSource)8;

        private static bool Prefix(out WriteTiming __state)
        {
            __state = default;
            var task = SnapshotState.Task.Task;

            // Wait for the snapshot; the task's result says whether there is one to write.
            var waitStart = Stopwatch.GetTimestamp();
            task.Wait();
            __state.WaitTicks = Stopwatch.GetTimestamp() - waitStart;

            if (!task.Result) { return false; }

            // Serialise with the other save writers. Taken only after the snapshot wait, so the
            // wait above never holds it.
            var gateStart = Stopwatch.GetTimestamp();
            Monitor.Enter(SaveIo.Gate);
            __state.GateTicks = Stopwatch.GetTimestamp() - gateStart;
            __state.GateHeld = true;

            SaveChunksPatch.ResetWriteStats();
            AutoBackupPatch.ResetWorldStats();
            __state.BodyStart = Stopwatch.GetTimestamp();
            return true;
        }

        private static System.Exception Finalizer(System.Exception __exception, WriteTiming __state)
        {
            // Runs on every exit and hands on what was thrown; nothing to release when the gate
            // was never taken.
            if (!__state.GateHeld) { return __exception; }

            Monitor.Exit(SaveIo.Gate);
            LogWrite(__state);
            return __exception;
        }

        private static void LogWrite(WriteTiming state)
        {
            var level = Settings.Logging.Value;
            if (level == LogLevel.Off) { return; }

            var k = 1000f / Stopwatch.Frequency;
            var body = (Stopwatch.GetTimestamp() - state.BodyStart) * k;
            var wait = state.WaitTicks * k;
            var gate = state.GateTicks * k;
            var backup = AutoBackupPatch.WorldTicks * k;
            var backed = AutoBackupPatch.WorldBackupWritten;

            var how = SaveChunksPatch.LastWasSnapshot
                ? $"{SaveChunksPatch.LastKeptCount} ZDOs, {SaveChunksPatch.LastZdoBytes / 1048576f:0.0} MB " +
                  $"across {SaveChunksPatch.LastChunkCount} chunk file(s)"
                : "vanilla path (no snapshot)";

            var where = DescribeSource(ZNet.m_world);

            if (level >= LogLevel.Detailed)
            {
                Log.Info($"AsyncSave world write: {body:0} ms - {how}, to {where} " +
                          $"(vanilla backup check {backup:0} ms, {(backed ? "backup written" : "no backup written")}; " +
                          $"writer parked {wait:0} ms on the snapshot, {gate:0} ms on the character-save gate).");
            }
            else
            {
                var backupNote = backed ? $"{backup:0} ms of that was vanilla's world auto-backup; "
                               : backup >= BackupCheckNoteMs ? $"{backup:0} ms of that was vanilla's backup check; "
                               : "";
                Log.Info($"AsyncSave world write: {body:0} ms - {how}, to {where} " +
                          $"({backupNote}writer parked {wait:0} ms waiting for the snapshot).");
            }
        }

        private static string DescribeSource(World world)
        {
            if (world == null) { return "an unknown location"; }
            switch (world.m_fileSource)
            {
                case CloudSource:        return "cloud storage";
                case LocalSource:        return "local disk";
                case LegacyFolderSource: return "local disk (legacy folder)";
                default:                 return world.m_fileSource.ToString();
            }
        }
    }

    /// <summary>
    /// Times vanilla's world auto-backup check so the world write log can show how much of the
    /// save it took and whether a backup was written.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.ConsiderAutoBackup))]
    internal static class AutoBackupPatch
    {
        // Ticks spent in the last world backup check, and whether it wrote a backup. Read by
        // SaveWorldThreadPatch when it logs the write; reset by its Prefix.
        public static long WorldTicks;
        public static bool WorldBackupWritten;

        public static void ResetWorldStats()
        {
            WorldTicks = 0;
            WorldBackupWritten = false;
        }

        private static void Prefix(out long __state)
        {
            __state = Stopwatch.GetTimestamp();
        }

        // Only the world flavour is recorded.
        private static void Postfix(SaveDataType dataType, bool __result, long __state)
        {
            if (dataType != SaveDataType.World) { return; }

            WorldTicks = Stopwatch.GetTimestamp() - __state;
            WorldBackupWritten = __result;
        }
    }
}
