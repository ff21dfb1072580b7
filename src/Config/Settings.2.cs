/*
 * Binds every BepInEx config entry through Bind and puts session-only blocks on top of them. Code
 * elsewhere reads WorldSaveOn, CharacterSaveOn and Reconcile, which combine the user's setting
 * with a flag the mod can raise at runtime, so a feature can be stood down without rewriting the
 * file on disk. The save interval is the one setting pushed into the game, both at bind time and
 * whenever it changes. Bind must run before any entry or derived property is read, since every
 * field stays null until then.
 */
using BepInEx.Configuration;
using AsyncSave.Profile;

namespace AsyncSave.Config
{
    /// <summary>
    /// All runtime settings, bound to the BepInEx config, plus the session-only switches the
    /// mod uses to stand a feature down by itself.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// Seconds between autosaves. Only ApplySaveInterval copies it into the game, and only when
        /// it differs from VanillaSaveInterval.
        /// </summary>
        public static ConfigEntry<int> SaveIntervalSeconds;
        /// <summary>
        /// Compared with &gt;= in LogTimings and by the save patches, so the enum's declaration
        /// order decides which levels count as more verbose.
        /// </summary>
        public static ConfigEntry<LogLevel> Logging;
        public static ConfigEntry<bool> DeadZdoPruning;
        public static ConfigEntry<int> DeadZdoTtlSeconds;
        /// <summary>
        /// Read this through WorldSaveOn rather than .Value, or a session block raised by
        /// BlockWorldSave is ignored.
        /// </summary>
        public static ConfigEntry<bool> WorldSaveEnabled;
        public static ConfigEntry<bool> AsyncManualSave;
        public static ConfigEntry<bool> AsyncFinalSave;
        /// <summary>
        /// Milliseconds, 1 to 33. It is a ceiling per slice when AdaptiveBudget is on, and the
        /// fixed slice length when it is off.
        /// </summary>
        public static ConfigEntry<int> SliceBudgetMs;
        public static ConfigEntry<bool> AdaptiveBudget;
        /// <summary>
        /// Percent of a frame's own cost that a save may add. At 25, a 4 ms frame gets 4 × 0.25 = 1
        /// ms of headroom and ends at 5 ms.
        /// </summary>
        public static ConfigEntry<int> FrameHeadroomPercent;
        /// <summary>
        /// Read this through Reconcile, which replaces the value with FullScan once
        /// ForceFullScanReconcile has run.
        /// </summary>
        public static ConfigEntry<ReconcileMode> DeltaReconciliation;
        /// <summary>
        /// Read this through CharacterSaveOn so that BlockCharacterSave can override it.
        /// </summary>
        public static ConfigEntry<bool> CharacterSaveEnabled;

        /// <summary>
        /// Serves both as the bound default and as the sentinel that ApplySaveInterval treats as
        /// 'do not write the game's interval'.
        /// </summary>
        private const int VanillaSaveInterval = 1800;

        /// <summary>
        /// Session-only stand-downs. They are private and only ever set to true by the methods
        /// below, so a block lasts for the rest of the process while the config entries on disk
        /// stay untouched.
        /// </summary>
        private static bool _worldSaveBlocked;
        private static bool _characterSaveBlocked;
        private static bool _reconcileForcedFullScan;

        /// <summary>
        /// Setting the flag again changes nothing. SaveWorldPatch's transpiler calls this when it
        /// cannot find the PrepareSave sequence.
        /// </summary>
        public static void BlockWorldSave() => _worldSaveBlocked = true;
        public static void BlockCharacterSave() => _characterSaveBlocked = true;

        /// <summary>Every reconcile pass is a full walk from here on - this session only.</summary>
        public static void ForceFullScanReconcile() => _reconcileForcedFullScan = true;

        /// <summary>
        /// True only when the user enabled the feature and no block was raised, so Enabled=true
        /// after BlockWorldSave gives false.
        /// </summary>
        public static bool WorldSaveOn => WorldSaveEnabled.Value && !_worldSaveBlocked;

        public static bool CharacterSaveOn => CharacterSaveEnabled.Value && !_characterSaveBlocked;

        /// <summary>
        /// The forced flag wins over the configured mode, so a user setting of Dirty still yields
        /// FullScan after ForceFullScanReconcile.
        /// </summary>
        public static ReconcileMode Reconcile => _reconcileForcedFullScan ? ReconcileMode.FullScan : DeltaReconciliation.Value;

        /// <summary>
        /// True for Debug and for any level declared after it in LogLevel.
        /// </summary>
        public static bool LogTimings => Logging.Value >= LogLevel.Debug;

        /// <summary>
        /// Must run before any field or property here is read. Each call also adds another
        /// SettingChanged subscription below.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // BepInEx keeps the value within the AcceptableValueRange of 10 to 86400 seconds, so
            // ApplySaveInterval never writes zero or a negative interval.
            SaveIntervalSeconds = cfg.Bind(
                "1 - General",
                "Save interval (seconds)",
                VanillaSaveInterval,
                new ConfigDescription(
                    "How often the world auto-saves, in seconds. Vanilla default is 1800 (30 " +
                    "minutes). Values below 60 disable the pre-save warning message but the save " +
                    "itself still works. Applied immediately - no restart required. Left at 1800 " +
                    "this does not touch the interval at all, so another mod setting it still wins.",
                    new AcceptableValueRange<int>(10, 86400)));

            Logging = cfg.Bind(
                "1 - General",
                "Logging",
                LogLevel.Simple,
                "Amount of information written to the log per save. Debug adds per-phase timings.");

            DeadZdoPruning = cfg.Bind(
                "1 - General",
                "Prune dead ZDO records",
                true,
                "Expire the server's table of recently-destroyed ZDOs instead of letting it grow " +
                "for the whole session. Vanilla adds an entry for every destroyed ZDO and only " +
                "ever clears the table when a world loads, but reads it for one purpose: " +
                "rejecting a create for a ZDO that died while a client's packet was in flight. On " +
                "a busy large world that is millions of entries retained to answer a question " +
                "about the last few seconds. Server-side only; a client never fills this table.");

            // Only has an effect while DeadZdoPruning is on. The 30-second floor keeps a record
            // past an ordinary client round trip.
            DeadZdoTtlSeconds = cfg.Bind(
                "1 - General",
                "Dead ZDO record lifetime (seconds)",
                60,
                new ConfigDescription(
                    "How long a destroyed ZDO stays in that table before being pruned. It only has " +
                    "to outlast a client's round-trip, so the default is already far more than " +
                    "needed. Raise it if you see destroyed objects reappearing on very high-latency " +
                    "clients.",
                    new AcceptableValueRange<int>(30, 3600)));

            WorldSaveEnabled = cfg.Bind(
                "2 - World Save",
                "Enabled",
                true,
                "Spread the world (ZDO) save across frames instead of stalling on it. Only ever " +
                "runs on the server or a host - a pure client ignores this. Turning this off " +
                "restores the vanilla save path completely. The mod also stands this down by " +
                "itself, for the session only, if it cannot patch ZNet.SaveWorld or the host is " +
                "big-endian - this setting is never rewritten on disk.");

            AsyncManualSave = cfg.Bind(
                "2 - World Save",
                "Async manual saves",
                true,
                "Use the async save path for the in-game menu's Save button (which vanilla only " +
                "takes in single-player, or on a host with no connected players). Turn this off " +
                "to have the Save button block until the world is on disk. The /save console " +
                "command is already asynchronous in vanilla and is unaffected either way. " +
                "Shutdown, logout and quit are not affected by this setting - see 'Async final " +
                "save'.");

            // Defaults to off, unlike the other world-save switches, so the shutdown save stays on
            // the vanilla path unless the user turns this on.
            AsyncFinalSave = cfg.Bind(
                "2 - World Save",
                "Async final save",
                false,
                "Take the world save made at shutdown - logout, quit, or stopping a server - " +
                "through this mod's serializer instead of vanilla's, which first deep-clones every " +
                "object in the world. From the menu's Logout and Quit, the logout or quit is held " +
                "while an async save runs flat out with the game still drawing frames, and goes " +
                "ahead once it has landed; a short final pass then catches whatever changed " +
                "meanwhile. Any other shutdown - a dedicated server being stopped, the window " +
                "being closed - cannot be held, so the save runs start to finish inside the " +
                "shutdown, where vanilla's would have. Off leaves the final save exactly as vanilla " +
                "does it.");

            SliceBudgetMs = cfg.Bind(
                "2 - World Save",
                "Slice budget (ms)",
                2,
                new ConfigDescription(
                    "Upper bound on the main-thread time budget per snapshot slice. Lower = " +
                    "smoother frames, longer total snapshot time. With the adaptive budget on " +
                    "this is a ceiling, not a target - a slice only ever gets whatever the frame " +
                    "had left over.",
                    new AcceptableValueRange<int>(1, 33)));

            AdaptiveBudget = cfg.Bind(
                "2 - World Save",
                "Adaptive budget",
                true,
                "Scale each slice to the frame time the game is not already using, instead of " +
                "spending the full slice budget unconditionally. On frames that have already " +
                "missed the target framerate the snapshot does almost nothing, so a save costs " +
                "little when the game is struggling - at the price of a longer save window. Turn " +
                "off for a fixed budget and the shortest possible save.");

            FrameHeadroomPercent = cfg.Bind(
                "2 - World Save",
                "Frame headroom (%)",
                25,
                new ConfigDescription(
                    "How much longer a frame is allowed to take while a save runs, as a percentage " +
                    "of what that frame costs without us. 25 means a 4 ms frame may become 5 ms. " +
                    "This is what keeps the cost proportional: budgeting against a flat 60 FPS " +
                    "target authorises a 4x frame-time increase on a machine already running at 230 " +
                    "FPS. Lower = smoother but longer saves. Ignored when the adaptive budget is off.",
                    new AcceptableValueRange<int>(5, 200)));

            DeltaReconciliation = cfg.Bind(
                "2 - World Save",
                "Reconcile mutations",
                ReconcileMode.Dirty,
                "Re-serialize any ZDO whose DataRevision changed during snapshot yields, so a save " +
                "is not one revision stale for mutations that land mid-snapshot. Dirty re-serializes " +
                "only what the revision hooks flagged and costs nothing on an idle world. FullScan " +
                "re-checks every ZDO against live state - correct regardless of hook coverage, but it " +
                "walks the whole world every save. The mod switches to FullScan by itself, for the " +
                "session only, if the revision hooks are not attached.");

            CharacterSaveEnabled = cfg.Bind(
                "3 - Character Save",
                "Enabled",
                true,
                "Move the character (.fch) save off the main thread: bulk-copy the minimap instead " +
                "of writing 8 million bools one at a time, then compress, hash and write on a " +
                "worker. Runs wherever there is a local player, and also covers a dedicated " +
                "server's own profile write. Quitting and logging out still save synchronously and " +
                "in full before the scene goes away; only the map step takes the faster path " +
                "there. The mod stands this down by itself, for the session only, if the .fch " +
                "layout is not the one this build was written against - this setting is never " +
                "rewritten on disk.");

            // Applied once here so that a non-default interval takes effect at startup, not only
            // after the first edit.
            ApplySaveInterval();

            // Live edits re-run the same check, so no restart is needed. The discards ignore the
            // sender and the event args.
            SaveIntervalSeconds.SettingChanged += (_, _) => ApplySaveInterval();
        }

        /// <summary>
        /// Writes the static Game.m_saveInterval, so it does not need a Game instance to exist.
        /// </summary>
        private static void ApplySaveInterval()
        {
            // The vanilla value means 'leave it alone', so another mod setting the interval
            // still wins for every user who never touched this setting.
            if (SaveIntervalSeconds.Value == VanillaSaveInterval) { return; }

            // A configured 600 sets the interval to 600 seconds, while 1800 returns above and
            // leaves whatever value the game holds.
            Game.m_saveInterval = SaveIntervalSeconds.Value;
        }
    }
}
