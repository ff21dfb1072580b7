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
        private static void Prefix(ZNet __instance)
        {
            if (!__instance.m_haveStoped)
            {
                FinalSave.Reset();

                ProfileSave.DrainToDisk();

                // A snapshot still in progress or waiting to be written is finished with a
                // synchronous world save before the network shuts down.
                if (SnapshotState.InProgress || SnapshotState.ReadyForWrite || ZoneSnapshot.Ready)
                {
                    ProfileSave.ForceSync = true;
                    __instance.SaveWorld(sync: true);
                }
            }
        }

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
            if (!__result || !Settings.WorldSaveOn) { return; }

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
            var capacity = (zdoCount > MaxPrewarmZdos ? MaxPrewarmZdos : zdoCount) + 1024;

            SnapshotState.Visited.EnsureCapacity(capacity);
            SnapshotState.EnsureEntryCapacity(capacity);
            var buffer = (long)(capacity * (double)SnapshotState.BytesPerZdoEma * 1.15);
            SnapshotState.Buffer.EnsureCapacity(buffer);
            ZoneSnapshot.Presize(zs.m_generatedZones.Count, zs.m_locationInstances.Count,
                                 zs.m_globalKeys.Count);

            var poolTime = timer.ElapsedMilliseconds;
            var compiled = CompileHotPaths(out var failed);

            if (Settings.Logging.Value >= LogLevel.Standard)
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
            if (type.ContainsGenericParameters) { return; }
            foreach (var m in type.GetMethods(flags))
            {
                if (m.IsAbstract || m.ContainsGenericParameters) { continue; }
                try
                {
                    System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(m.MethodHandle);
                    compiled++;
                }
                catch { failed++; }
            }
        }
    }

    /// <summary>
    /// Writes the zone data from the captured zone snapshot when one is ready, in the same
    /// format vanilla's ZoneSystem.Save writes; otherwise the vanilla body runs.
    /// </summary>
    // Prefix: false = the snapshot was written, skip the vanilla body.
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Save))]
    internal static class ZoneSavePatch
    {
        // Global keys from this value on are written to the save.
        private const GlobalKeys FirstSavedGlobalKey = (GlobalKeys)41;

        private static bool Prefix(ZoneSystem __instance, System.IO.BinaryWriter binaryWriter)
        {
            if (!ZoneSnapshot.Ready)
            {
                // No snapshot: the vanilla body writes from PrepareSave's clones. If those are
                // missing too, say so.
                if (__instance.m_tempGeneratedZonesSaveClone == null)
                {
                    Log.Error("AsyncSave: ZoneSystem.Save reached with neither an AsyncSave capture " +
                              "nor vanilla's PrepareSave clones. World zone data will not be saved.");
                }
                return true;
            }

            var zpackage = new ZPackage();
            var zones = ZoneSnapshot.Zones;
            var zoneCount = ZoneSnapshot.ZoneCount;
            zpackage.Write(zoneCount);
            for (var i = 0; i < zoneCount; i++)
            {
                zpackage.Write(zones[i]);
            }
            zpackage.Write(__instance.m_locationVersion);

            // Only the global keys that belong in the save are written.
            var globalKeys = ZoneSnapshot.GlobalKeys;
            var globalKeyCount = ZoneSnapshot.GlobalKeyCount;
            var filteredKeys = ZoneSnapshot.FilteredKeys;
            var written = 0;
            for (var i = 0; i < globalKeyCount; i++)
            {
                var key = globalKeys[i];
                ZoneSystem.GetKeyValue(key, out _, out GlobalKeys keyType);
                if (keyType >= FirstSavedGlobalKey)
                {
                    filteredKeys[written] = key;
                    written++;
                }
            }

            zpackage.Write(written);
            for (var i = 0; i < written; i++)
            {
                zpackage.Write(filteredKeys[i]);
            }

            zpackage.Write(ZoneSnapshot.LocationsGenerated);

            var locations = ZoneSnapshot.Locations;
            var locationCount = ZoneSnapshot.LocationCount;
            zpackage.Write(locationCount);
            for (var i = 0; i < locationCount; i++)
            {
                zpackage.Write(locations[i].m_location.m_prefabName.GetStableHashCode());
                zpackage.Write(locations[i].m_position.x);
                zpackage.Write(locations[i].m_position.y);
                zpackage.Write(locations[i].m_position.z);
                zpackage.Write(locations[i].m_placed);
            }

            var zpackageCompressed = zpackage.GetCompressed();
            binaryWriter.Write(zpackageCompressed.Length);  // size of the compressed data
            binaryWriter.Write(zpackageCompressed);

            ZoneSnapshot.Ready = false;
            return false;
        }
    }
}
