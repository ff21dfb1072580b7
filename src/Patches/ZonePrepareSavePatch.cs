/*
 * Replaces ZoneSystem's save preparation and zone write while a zone snapshot is in use. ZNet's
 * save first calls PrepareSave, which BodySwitch redirects to Body while StandIn is set, so only
 * the global keys are cloned. Save's prefix then writes the ready ZoneSnapshot in vanilla's layout
 * and clears Ready, or lets vanilla run when no snapshot is ready. StandIn and ZoneSnapshot.Ready
 * are static state read on every call.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection.Emit;
using HarmonyLib;
using AsyncSave.Config;
using AsyncSave.Snapshot;
using AsyncSave.Util;

namespace AsyncSave.Patches
{
    // ZNet.Save calls ZoneSystem.PrepareSave on every save. While StandIn is set, the vanilla
    // body is replaced by Body below: only the global keys are copied, and the zone and
    // location clones are left null because the zone snapshot is written instead.
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PrepareSave))]
    internal static class ZonePrepareSavePatch
    {
        // When set, PrepareSave runs Body instead of the vanilla body.
        internal static bool StandIn;

        /// <summary>
        /// Harmony passes the vanilla IL in once; the returned list starts with the StandIn check,
        /// and passThis hands the ZoneSystem instance to Body as its only argument.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, ILGenerator il)
        {
            return BodySwitch.Prepend(instructions, il,
                AccessTools.Field(typeof(ZonePrepareSavePatch), nameof(StandIn)),
                AccessTools.Method(typeof(ZonePrepareSavePatch), nameof(Body)), passThis: true);
        }

        public static void Body(ZoneSystem zs)
        {
            // The zone and location clones are not needed on this path; the global keys are
            // still copied.
            zs.m_tempGeneratedZonesSaveClone = null;
            zs.m_tempGlobalKeysSaveClone = new HashSet<string>(zs.m_globalKeys);
            zs.m_tempLocationsSaveClone = null;
        }
    }

    // Stands in for ZoneSystem.Save while a zone snapshot is ready: the snapshot is written in
    // vanilla's layout and field order. Without a snapshot, vanilla's Save runs.
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Save))]
    internal static class ZoneSavePatch
    {
        // Global keys whose type is at or above this value are written to the zone data.
        private const int MinSavedKeyType = 41;

        /// <summary>
        /// Returning true lets vanilla Save run; returning false skips it, because the snapshot has
        /// already gone to binaryWriter.
        /// </summary>
        private static bool Prefix(ZoneSystem __instance, BinaryWriter binaryWriter)
        {
            if (!ZoneSnapshot.Ready)
            {
                // A null zone clone means vanilla's PrepareSave did not fill it, as when Body ran
                // under StandIn; only the error is logged and vanilla still runs.
                if (__instance.m_tempGeneratedZonesSaveClone == null)
                    Util.Log.Error("AsyncSave: ZoneSystem.Save reached with neither an AsyncSave " +
                        "capture nor vanilla's PrepareSave clones. World zone data will not be saved.");
                return true;
            }

            // Compressed as its own chunk, length first.
            ZPackage p = new ZPackage();
            // Zone count from the snapshot, not the clone.
            Vector2s[] zones = ZoneSnapshot.Zones;
            // Only the first ZoneCount entries of Zones are written, so the array may be longer
            // than the count.
            int zoneCount = ZoneSnapshot.ZoneCount;
            p.Write(zoneCount);
            for (int i = 0; i < zoneCount; i++)
                p.Write(zones[i]);

            p.Write(__instance.m_locationVersion);

            // Vanilla's global-key filter, run on the snapshot's keys.
            string[] allKeys = ZoneSnapshot.GlobalKeys;
            int allCount = ZoneSnapshot.GlobalKeyCount;
            // FilteredKeys is reused as the output buffer and must hold at least GlobalKeyCount
            // slots, since every key could pass the filter.
            string[] keys = ZoneSnapshot.FilteredKeys;
            int keyCount = 0;
            for (int i = 0; i < allCount; i++)
            {
                string key = allKeys[i];
                ZoneSystem.GetKeyValue(key, out _, out GlobalKeys type);
                // Example: a key whose type casts to 41 or more is kept and one at 40 is dropped;
                // kept keys are packed at the front of keys.
                if ((int)type >= MinSavedKeyType)
                    keys[keyCount++] = key;
            }
            p.Write(keyCount);
            for (int i = 0; i < keyCount; i++)
                p.Write(keys[i]);

            p.Write(ZoneSnapshot.LocationsGenerated);
            ZoneSystem.LocationInstance[] locations = ZoneSnapshot.Locations;
            int locCount = ZoneSnapshot.LocationCount;
            p.Write(locCount);
            for (int i = 0; i < locCount; i++)
            {
                // Each location is written as its prefab name's stable hash, the three position
                // floats and the placed flag, in that order.
                p.Write(locations[i].m_location.m_prefabName.GetStableHashCode());
                p.Write(locations[i].m_position.x);
                p.Write(locations[i].m_position.y);
                p.Write(locations[i].m_position.z);
                p.Write(locations[i].m_placed);
            }

            byte[] compressedZones = p.GetCompressed();
            // The byte length goes first so a reader knows how many compressed bytes follow.
            binaryWriter.Write(compressedZones.Length);
            binaryWriter.Write(compressedZones);

            // Clearing Ready means each snapshot is written once; a later Save without a new
            // capture takes the vanilla path.
            ZoneSnapshot.Ready = false;
            return false;
        }
    }
}
