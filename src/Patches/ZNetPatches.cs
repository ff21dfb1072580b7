/*
 * Hooks two ZNet lifecycle points for the snapshot machinery. On StopAll it flushes profile writes
 * and finishes any unwritten snapshot with a synchronous save before the network goes down, then
 * releases the snapshot pools. After a successful world load it sizes those pools from the loaded
 * world and JIT-compiles the snapshot types, so the first save avoids both costs on the main
 * thread.
 */
using System;
using System.Diagnostics;
using HarmonyLib;
using AsyncSave.Config;
using AsyncSave.Profile;
using AsyncSave.Snapshot;
using Log = AsyncSave.Util.Log;

namespace AsyncSave.Patches
{
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.StopAll))]
    internal static class StopAllPatch
    {
        /// <summary>
        /// Skipped once the instance reports it has stopped, so the flush and the final save are
        /// not repeated on a stopped ZNet.
        /// </summary>
        private static void Prefix(ZNet __instance)
        {
            if (!__instance.m_haveStoped)
            {
                // Cleared first, because ShouldForceSync checks FinalSave.OwnsShutdownSave before
                // ProfileSave.ForceSync when choosing the path of the save below.
                FinalSave.Reset();

                ProfileSave.DrainToDisk();

                // A snapshot still in progress or waiting to be written is finished with a
                // synchronous world save before the network shuts down.
                if (SnapshotState.InProgress || SnapshotState.ReadyForWrite || ZoneSnapshot.Ready)
                {
                    // With ForceSync set, ShouldForceSync sends this sync save down the vanilla
                    // path unless FinalSave owns the shutdown save, and SaveWorldPatch's prefix
                    // then aborts any snapshot still in flight.
                    ProfileSave.ForceSync = true;
                    __instance.SaveWorld(sync: true);
                }
            }
        }

        /// <summary>
        /// Runs whether or not the prefix did its work, so the pools are released after every
        /// StopAll.
        /// </summary>
        private static void Postfix()
        {
            SnapshotState.ReleasePools();
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.LoadWorld))]
    internal static class WorldLoadPatch
    {
        // Hard ceiling on ZDOs the pre-warm sizes the pools for.
        private const int MaxPrewarmZdos = 524288;

        private static void Postfix(bool __result)
        {
            // After a failed load, or with world save off, the pools are left to size themselves
            // on the first save.
            if (!__result || !Settings.WorldSaveOn) { return; }

            // Any exception is logged as a warning and swallowed, so pre-warming cannot fail the
            // world load.
            try
            {
                Prewarm(ZDOMan.instance, ZoneSystem.instance);
            }
            catch (Exception ex)
            {
                Log.Warn("AsyncSave: could not pre-warm the snapshot; the first save will size " +
                         "itself as before. " + ex.Message);
            }
        }

        private static void Prewarm(ZDOMan zdoMan, ZoneSystem zs)
        {
            if (zdoMan == null || zs == null) { return; }

            var timer = Stopwatch.StartNew();

            var zdoCount = zdoMan.m_objectsByID.Count;
            // The count is capped, then 1024 spare slots are added: 100000 ZDOs gives 101024,
            // while 2000000 is capped to 524288 and gives 525312.
            var capacity = (zdoCount > MaxPrewarmZdos ? MaxPrewarmZdos : zdoCount) + 1024;

            SnapshotState.Visited.EnsureCapacity(capacity);
            SnapshotState.EnsureEntryCapacity(capacity);
            // Computed in double and then truncated to long so a large capacity cannot overflow
            // int. It reserves 15% more than capacity × BytesPerZdoEma.
            var buffer = (long)(capacity * (double)SnapshotState.BytesPerZdoEma * 1.15);
            SnapshotState.Buffer.EnsureCapacity(buffer);
            ZoneSnapshot.Presize(zs.m_generatedZones.Count, zs.m_locationInstances.Count,
                                 zs.m_globalKeys.Count);

            // Read before compiling so the log can separate pool time from JIT time.
            var poolTime = timer.ElapsedMilliseconds;
            var compiled = CompileHotPaths(out var failed);

            if (Settings.Logging.Value >= LogLevel.Detailed)
            {
                Log.Info($"AsyncSave: pre-warmed the snapshot for {zdoCount} ZDOs and " +
                         $"{zs.m_locationInstances.Count} locations in {timer.ElapsedMilliseconds} ms " +
                         $"(pools {poolTime} ms; compiled {compiled} methods, {failed} skipped).");
            }
        }

        // Types whose methods are JIT-compiled at world load, so the first save does not pay
        // for it on the main thread.
        private static readonly Type[] HotTypes =
        {
            typeof(SnapshotCoroutine),
            typeof(ZdoSerializer),
            typeof(VisitedSet),
            typeof(SnapshotBuffer),
            typeof(ChunkPartition),
            typeof(SliceBudget),
            typeof(ZoneSnapshot),
            typeof(SnapshotState),
        };

        /// <summary>
        /// Covers each listed type and its directly nested types, one level deep. DeclaredOnly
        /// keeps inherited methods out of the count, and constructors are not prepared because
        /// GetMethods does not return them.
        /// </summary>
        private static int CompileHotPaths(out int failed)
        {
            const System.Reflection.BindingFlags all =
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.DeclaredOnly;

            var compiled = 0;
            failed = 0;
            foreach (var type in HotTypes)
            {
                CompileType(type, all, ref compiled, ref failed);
                foreach (var nested in type.GetNestedTypes(System.Reflection.BindingFlags.Public |
                                                           System.Reflection.BindingFlags.NonPublic))
                {
                    CompileType(nested, all, ref compiled, ref failed);
                }
            }
            return compiled;
        }

        private static void CompileType(Type type, System.Reflection.BindingFlags flags,
                                        ref int compiled, ref int failed)
        {
            // Open generic types, generic methods and abstract methods give PrepareMethod nothing
            // concrete to compile, so they are skipped without being counted.
            if (type.ContainsGenericParameters) { return; }
            foreach (var m in type.GetMethods(flags))
            {
                if (m.IsAbstract || m.ContainsGenericParameters) { continue; }
                // A method that fails to prepare is added to failed, and the loop carries on with
                // the rest.
                try
                {
                    System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(m.MethodHandle);
                    compiled++;
                }
                catch { failed++; }
            }
        }
    }
}
