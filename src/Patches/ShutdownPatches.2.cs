using HarmonyLib;
using AsyncSave.Profile;
using AsyncSave.Snapshot;

namespace AsyncSave.Patches
{
    internal static class ShutdownPatches
    {
        /// <summary>
        /// Resets the save state for a new game session.
        /// </summary>
        [HarmonyPatch(typeof(Game), nameof(Game.Awake))]
        internal static class GameAwake
        {
            private static void Postfix()
            {
                ProfileSave.ForceSync = false;
                ProfileSave.Reset();
                FinalSave.Reset();
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Shutdown))]
        internal static class GameShutdown
        {
            private static void Prefix()
            {
                // Mark the shutdown save, flush pending profile writes and force the remaining
                // saves onto the synchronous path.
                FinalSave.OnShutdownStarted();
                ProfileSave.DrainToDisk();
                ProfileSave.ForceSync = true;
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.OnApplicationQuit))]
        internal static class GameOnApplicationQuit
        {
            private static void Prefix()
            {
                // Flush pending profile writes and force the remaining saves onto the
                // synchronous path.
                ProfileSave.DrainToDisk();
                ProfileSave.ForceSync = true;
            }
        }
    }
}
