using HarmonyLib;
using AsyncSave.Snapshot;

namespace AsyncSave.Patches
{
    /// <summary>
    /// Records ZDOs added to a sector while a snapshot is in progress, so the snapshot can
    /// serialise them as well.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.AddToSector))]
    internal static class AddToSectorPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ZDO zdo)
        {
            if (!SnapshotState.InProgress || zdo == null) { return; }
            SnapshotState.PendingAdds.Add(zdo.m_uid);
        }
    }

    /// <summary>
    /// Records ZDOs destroyed while a snapshot is in progress, so the snapshot can drop them.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO))]
    internal static class HandleDestroyedZdoPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ZDOID uid)
        {
            if (!SnapshotState.InProgress) { return; }
            SnapshotState.PendingRemoves.Add(uid);
        }
    }
}
