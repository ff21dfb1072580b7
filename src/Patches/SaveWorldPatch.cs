using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection.Emit;
using HarmonyLib;
using AsyncSave.Config;
using AsyncSave.Profile;
using AsyncSave.Snapshot;
using Log = AsyncSave.Util.Log;

namespace AsyncSave.Patches
{
    /// <summary>
    /// Replaces the PrepareSave sequence of ZNet.SaveWorld:
    ///
    ///   async path (default):  start the snapshot coroutine and return. The save thread waits
    ///                          for the snapshot before it writes, so the autosave no longer
    ///                          stalls the frame it lands on.
    ///   sync path:             the vanilla PrepareSave calls run unchanged, followed by the
    ///                          vanilla save thread Join. Taken whenever ShouldForceSync says so.
    ///   final save:            the snapshot is run to completion on this thread, then the save
    ///                          thread is joined as vanilla does.
    ///
    /// If the transpiler cannot locate its pattern, the vanilla save path is left intact.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
    internal static class SaveWorldPatch
    {
        // Set when the transpiler cannot locate its patterns; the Prefix then stands down and the
        // world saves exactly as it would with this mod absent.
        // Written by the transpiler at patch time, read by the Prefix at save time.
#pragma warning disable S2223
        internal static bool TranspilerFailed;
#pragma warning restore S2223

        private const float MainThreadLogThresholdMs = 50f;

        // Recheck interval for an autosave skipped because the previous write is still in flight.
        private const float RetryAfterSeconds = 60f;

        private static bool Prefix(ZNet __instance, ref bool sync, out SaveWorldTiming __state)
        {
            __state = new SaveWorldTiming { Ran = false, WasSync = sync, Sync = sync, Start = Stopwatch.GetTimestamp() };
            // The transpiler could not link the snapshot into ZNet.SaveWorld, so every save takes
            // the vanilla path.
            if (TranspilerFailed)
            {
                __state.Ran = true;
                return true;
            }

            // The shutdown save owned by this mod runs the snapshot to completion.
            var runToCompletion = sync && !ShouldForceSync(sync) && FinalSave.OwnsShutdownSave;

            // A manual save that is not forced onto the sync path is downgraded to async.
            if (sync && !ShouldForceSync(sync) && !runToCompletion)
            {
                sync = false;
            }

            // An autosave while the previous world save is still writing to disk is skipped and
            // retried a minute later.
            if (!__state.WasSync &&
                __instance.m_saveThread != null && __instance.m_saveThread.IsAlive)
            {
                var wait = Game.m_saveInterval - RetryAfterSeconds;
                if (wait < 0f) { wait = 0f; }
                if (Game.instance != null) { Game.instance.m_saveTimer = wait; }
                Log.Info("AsyncSave: previous world save is still writing to disk - skipping this " +
                         $"autosave, retrying in {Game.m_saveInterval - wait:0} s.");
                return false;
            }

            var task = SnapshotState.Task.Task;
            if (task.IsCompleted && !SnapshotState.InProgress)
            {
                // No snapshot in flight: start a new save.
                __state.Ran = true;
                __state.Sync = sync;
                __state.RunToCompletion = runToCompletion;
                return true;
            }

            // A snapshot still in flight is superseded by the final save.
            if (runToCompletion)
            {
                SnapshotCoroutine.Abort("superseded by the final save");
                __state.Ran = true;
                __state.Sync = sync;
                __state.RunToCompletion = true;
                return true;
            }

            if (ShouldForceSync(sync))
            {
                // A forced sync save preempts the snapshot in flight and takes the vanilla path.
                SnapshotCoroutine.Abort(ProfileSave.ForceSync
                    ? "preempted by shutdown save"
                    : "preempted by sync manual save");
                SnapshotState.SignalNoSnapshot();
                __state.Ran = true;
                __state.Sync = sync;
                return true;
            }

            Log.Debug("AsyncSave: dropping duplicate async save request.");
            return false;
        }

        private static void Postfix(SaveWorldTiming __state)
        {
            if (!__state.Ran) { return; }   // a foreign prefix skipped this method

            var level = Settings.Logging.Value;

            if (level == LogLevel.Off) { return; }

            var ms = (Stopwatch.GetTimestamp() - __state.Start) * 1000f / Stopwatch.Frequency;

            // In Simple mode, log only when the main thread actually froze. Includes the async
            // path: SaveWorld should just start a coroutine and return, and anything over the
            // threshold means real work ran on this thread.
            var freeze = __state.Sync || ms >= MainThreadLogThresholdMs;
            if (level == LogLevel.Simple && !freeze) { return; }

            if (__state.RunToCompletion)
            {
                Log.Info($"AsyncSave: ZNet.SaveWorld blocked the main thread for {ms:0.0} ms " +
                         "(final save: snapshot run to completion + save thread Join).");
            }
            else if (__state.Sync)
            {
                Log.Info($"AsyncSave: ZNet.SaveWorld blocked the main thread for {ms:0.0} ms " +
                         "(sync path: vanilla PrepareSave + save thread Join).");
            }
            else if (__state.WasSync)
            {
                Log.Info($"AsyncSave: ZNet.SaveWorld returned in {ms:0.0} ms " +
                         "(manual save, downgraded to the async path - no Join).");
            }
            else
            {
                Log.Info($"AsyncSave: ZNet.SaveWorld returned in {ms:0.0} ms (async path).");
            }
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, ILGenerator il)
        {
            var code = new List<CodeInstruction>(instructions);

            // The vanilla body prepares the save data in four consecutive calls:
            //
            //   ZDOMan.PrepareSave, ZoneSystem.PrepareSave, RandEventSystem.PrepareSave,
            //   PersistentEventSystem.PrepareSave
            //
            // This transpiler puts a ShouldForceSync check in front of them: when it is false the
            // code jumps to AsyncSaveStart, which takes the ZDOMan already on the stack plus the
            // sync flag; otherwise the vanilla calls run and then branch past AsyncSaveStart.
            var zdoPrepare = AccessTools.DeclaredMethod(typeof(ZDOMan), "PrepareSave");
            var zonePrepare = AccessTools.DeclaredMethod(typeof(ZoneSystem), "PrepareSave");
            var randPrepare = AccessTools.DeclaredMethod(typeof(RandEventSystem), "PrepareSave");
            var persistPrepare = AccessTools.DeclaredMethod(typeof(PersistentEventSystem), "PrepareSave");
            var asyncSaveStart = AccessTools.DeclaredMethod(typeof(SaveWorldPatch), nameof(AsyncSaveStart));

            var zdoPrepareIdx = zdoPrepare == null
                ? -1
                : code.FindIndex(c => c.Calls(zdoPrepare));
            var zonePrepareIdx = zdoPrepareIdx < 0 || zonePrepare == null
                ? -1
                : code.FindIndex(zdoPrepareIdx + 1, c => c.Calls(zonePrepare));
            var randPrepareIdx = zonePrepareIdx < 0 || randPrepare == null
                ? -1
                : code.FindIndex(zonePrepareIdx + 1, c => c.Calls(randPrepare));
            var persistIdx = randPrepareIdx < 0 || persistPrepare == null
                ? -1
                : code.FindIndex(randPrepareIdx + 1, c => c.Calls(persistPrepare));

            var found = zdoPrepareIdx >= 0 && zonePrepareIdx >= 0 && randPrepareIdx >= 0 &&
                        persistIdx >= 0 && persistIdx + 1 < code.Count;

            // Accept the sequence only when nothing jumps into it; a label inside it means the
            // body has a shape this transpiler was not written for.
            if (found)
            {
                for (var i = zdoPrepareIdx; i <= persistIdx; i++)
                {
                    if (code[i].labels.Count > 0)
                    {
                        found = false;
                        break;
                    }
                }
            }

            if (!found)
            {
                TranspilerFailed = true;
                // Stand the world save down for this session; the vanilla path stays intact.
                Settings.BlockWorldSave();
                Log.Error("AsyncSave: could not locate the ZDOMan/ZoneSystem/RandEventSystem/" +
                          "PersistentEventSystem PrepareSave sequence in ZNet.SaveWorld. Async save is " +
                          "disabled; the vanilla save path is left completely intact. This usually means " +
                          "the game updated.");
                return code;
            }

            var asyncStart = il.DefineLabel();
            var syncPath = il.DefineLabel();
            var afterPrepare = code[persistIdx + 1];
            afterPrepare.labels.Add(syncPath);

            code.InsertRange(persistIdx + 1, new[]
            {
                new CodeInstruction(OpCodes.Br, syncPath),
                new CodeInstruction(OpCodes.Ldarg_1) { labels = { asyncStart } },      // sync
                new CodeInstruction(OpCodes.Call, asyncSaveStart),
            });

            var forceSync = AccessTools.DeclaredMethod(
                typeof(SaveWorldPatch), nameof(ShouldForceSync));

            code.InsertRange(zdoPrepareIdx, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call, forceSync),
                new CodeInstruction(OpCodes.Brfalse, asyncStart),
            });

            return code;
        }

        /// <summary>Decides whether SaveWorld runs synchronously or takes the async path.</summary>
        public static bool ShouldForceSync(bool sync)
        {
            if (!sync) { return false; }                     // autosave: always async
            if (!Settings.WorldSaveOn) { return true; }      // world saving off: vanilla path always

            // The shutdown save this mod owns runs the snapshot to completion instead.
            if (FinalSave.OwnsShutdownSave) { return false; }

            // A save forced onto the sync path (shutdown, logout, quit).
            if (ProfileSave.ForceSync) { return true; }

            // Sync manual save -> sync path.
            return !Settings.AsyncManualSave.Value;                              // async manual -> async
        }

        /// <summary>
        /// The async path - start a snapshot, or drive one to completion. Replaces the
        /// ZDOMan/ZoneSystem/RandEventSystem/PersistentEventSystem PrepareSave sequence.
        /// </summary>
        public static void AsyncSaveStart(ZDOMan zdoMan, bool sync)
        {
            // World saving is off or stood down: run the vanilla preparation, reset any partial
            // capture state and signal the save thread that no snapshot is coming.
            if (!Settings.WorldSaveOn)
            {
                zdoMan.PrepareSave();
                ZoneSystem.instance.PrepareSave();
                RandEventSystem.instance.PrepareSave();
                PersistentEventSystem.instance.PrepareSave();
                SnapshotState.InProgress = false;
                SnapshotState.ReadyForWrite = false;
                ZoneSnapshot.Reset();
                SnapshotState.SignalNoSnapshot();
                return;
            }
            if (sync)
            {
                SnapshotCoroutine.RunToCompletion(zdoMan);
            }
            else
            {
                SnapshotCoroutine.Start(zdoMan);
            }
        }
    }
}
