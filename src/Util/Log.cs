/*
 * Forwards Info, Warn, Error and Debug messages to the ManualLogSource held in Source.
 */
using BepInEx.Logging;

namespace AsyncSave.Util
{
    /// <summary>
    /// Central logging sink. Uses BepInEx's ManualLogSource so messages land in the game's
    /// standard log (LogOutput.log + the console) rather than a self-managed file.
    /// </summary>
    internal static class Log
    {
        /// <summary>
        /// Set by the plugin at load.
        /// </summary>
        internal static ManualLogSource Source;

        /// <summary>
        /// The null-conditional calls make every method a silent no-op until Source is assigned.
        /// </summary>
        public static void Info(string msg) => Source?.LogInfo(msg);
        public static void Warn(string msg) => Source?.LogWarning(msg);
        public static void Error(string msg) => Source?.LogError(msg);
        public static void Debug(string msg) => Source?.LogDebug(msg);
    }
}
