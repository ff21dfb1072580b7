/*
 * Records the id of every ZDO touched by IncreaseDataRevision or Deserialize while
 * SnapshotState.InProgress is set, collecting the ids in SnapshotState.PendingDirty. Outside a
 * snapshot both postfixes return at once, so the hooks cost one flag read. Each patch class has a
 * Prepare method that makes Harmony skip the class when ZDO does not declare the method. A missing
 * method therefore drops only that hook instead of failing the patch.
 */
using HarmonyLib;
using AsyncSave.Snapshot;

namespace AsyncSave.Patches
{
    /// <summary>
    /// Flags every ZDO whose data changes while a snapshot is in progress, so the reconciler
    /// can re-serialize it. Each postfix is skipped when the vanilla method is missing.
    /// </summary>
    internal static class ZdoRevisionPatches
    {
        /// <summary>
        /// Shared so that the existence check looks up the same name the patch targets.
        /// </summary>
        internal const string IncreaseDataRevisionName = nameof(ZDO.IncreaseDataRevision);

        [HarmonyPatch(typeof(ZDO), nameof(ZDO.IncreaseDataRevision))]
        internal static class IncreaseDataRevisionPatch
        {
            [HarmonyPrepare]
            private static bool Prepare()
            {
                // DeclaredMethod searches ZDO itself, not its base types; a false result stops
                // Harmony from applying this class's postfix.
                return AccessTools.DeclaredMethod(typeof(ZDO), IncreaseDataRevisionName) != null;
            }

            [HarmonyPostfix]
            private static void Postfix(ZDO __instance)
            {
                if (!SnapshotState.InProgress)
                    return;

                SnapshotState.PendingDirty.Add(__instance.m_uid);
            }
        }

        [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
        internal static class DeserializePatch
        {
            [HarmonyPrepare]
            private static bool Prepare()
            {
                return AccessTools.DeclaredMethod(typeof(ZDO), nameof(ZDO.Deserialize)) != null;
            }

            [HarmonyPostfix]
            private static void Postfix(ZDO __instance)
            {
                if (!SnapshotState.InProgress)
                    return;

                // Flagged on the same condition as a revision bump, so a ZDO whose data is loaded
                // mid-snapshot is also picked up.
                SnapshotState.PendingDirty.Add(__instance.m_uid);
            }
        }
    }
}
