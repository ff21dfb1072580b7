/*
 * Keeps profile and final-save state in step with the game's lifecycle. When a Game wakes,
 * ForceSync is cleared and both the profile save and the final save are reset, undoing whatever
 * the last shutdown left set. Game.Shutdown first tells FinalSave that shutdown has begun, then
 * drains the profile save to disk, and only after that sets ForceSync. Application quit does the
 * same drain followed by the flag. ForceSync stays on until the next Game.Awake.
 */
using HarmonyLib;
using AsyncSave.Config;
using AsyncSave.Profile;
using AsyncSave.Snapshot;
using AsyncSave.Util;

namespace AsyncSave.Patches
{
    internal static class ShutdownPatches
    {
        /// <summary>
        /// Clears the profile and final-save state a previous session's shutdown left set.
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
                ProfileSave.DrainToDisk();
                ProfileSave.ForceSync = true;
            }
        }
    }
}
