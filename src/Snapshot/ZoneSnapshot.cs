/*
 * Copies the ZoneSystem's generated zones, location instances and global keys into reusable arrays
 * on the game thread, so later readers work from those copies and the counts beside them. Capture
 * fills them, Reset only lowers Ready, and ReleasePools swaps in seed-sized arrays; each array is
 * valid only up to its count.
 */
using System.Collections.Generic;
using AsyncSave.Patches;
using AsyncSave.Profile;
using AsyncSave.Util;
using HarmonyLib;

namespace AsyncSave.Snapshot
{
    // Additional producer state for ZoneSystem (generated zones, location instances, global keys).
    internal static class ZoneSnapshot
    {
        public static Vector2s[] Zones = new Vector2s[16384];
        public static ZoneSystem.LocationInstance[] Locations = new ZoneSystem.LocationInstance[8192];
        public static string[] GlobalKeys = new string[64];
        public static string[] FilteredKeys = new string[64];
        public static int ZoneCount, LocationCount, GlobalKeyCount;
        public static bool LocationsGenerated;

        // True once PrepareSave has run on the game thread and the spans above hold the
        // world's own state.
        public static volatile bool Ready;

        public static void Capture(ZoneSystem zs)
        {
            var zones = zs.m_generatedZones;
            // Grow may hand back a new, empty array, which is fine because CopyTo overwrites the
            // needed prefix right after.
            Grow(ref Zones, zones.Count);
            zones.CopyTo(Zones, 0);
            ZoneCount = zones.Count;

            var locations = zs.m_locationInstances;
            Grow(ref Locations, locations.Count);
            locations.Values.CopyTo(Locations, 0);
            LocationCount = locations.Count;

            // StandIn is raised only around the PrepareSave call and lowered in the finally block
            // even if PrepareSave throws.
            ZonePrepareSavePatch.StandIn = true;
            try
            {
                zs.PrepareSave();
                // Falls back to the live key list when PrepareSave left no clone.
                var keys = zs.m_tempGlobalKeysSaveClone ?? zs.m_globalKeys;
                Grow(ref GlobalKeys, keys.Count);
                keys.CopyTo(GlobalKeys, 0);
                GlobalKeyCount = keys.Count;
                Grow(ref FilteredKeys, keys.Count);
            }
            finally
            {
                ZonePrepareSavePatch.StandIn = false;
                // Must run on EVERY path out, not just the happy one: the save clones
                // PrepareSave left on the ZoneSystem are dropped here.
                zs.m_tempGeneratedZonesSaveClone = null;
                zs.m_tempGlobalKeysSaveClone = null;
                zs.m_tempLocationsSaveClone = null;
            }

            LocationsGenerated = zs.LocationsGenerated;
        }

        public static void Reset()
        {
            // The arrays and counts are left in place; Ready alone says whether they hold the
            // current world.
            Ready = false;
        }

        // Same reasoning as SnapshotState.ReleasePools - the game-thread PrepareSave clone spans
        // would otherwise stay at the size of the largest world ever backed up.
        public static void ReleasePools()
        {
            Ready = false;
            Zones = new Vector2s[16384]; ZoneCount = 0;
            Locations = new ZoneSystem.LocationInstance[8192]; LocationCount = 0;
            GlobalKeys = new string[64]; GlobalKeyCount = 0;
            FilteredKeys = new string[64];
        }

        // Each needs its own bound, not the Zones count: a world keeps more keys than it has
        // generated zones once anything has been triggered.
        public static void Presize(int zones, int locations, int keys)
        {
            Grow(ref Zones, zones);
            Grow(ref Locations, locations);
            Grow(ref GlobalKeys, keys);
            Grow(ref FilteredKeys, keys);
        }

        // CopyTo needs capacity >= Count; zone sets have shrunk before.
        private static void Grow<T>(ref T[] arr, int need)
        {
            if (arr.Length >= need) return;
            // Doubles from the current length, or from 16 if smaller, and does not copy the old
            // contents: a 16384 array asked for 20000 becomes 32768.
            int cap = arr.Length < 16 ? 16 : arr.Length;
            while (cap < need) cap *= 2;
            arr = new T[cap];
        }
    }
}
