/*
 * Declares and binds the mod's BepInEx config entries and exposes derived switches that fold in
 * session-only overrides. Bind must run before any property is read, since every entry stays null
 * until then. WorldSaveOn, CharacterSaveOn and Reconcile combine a config value with a private
 * flag that the Block and Force methods only ever raise. So an override can turn a feature off or
 * force FullScan, but nothing here undoes it in the same process. The save interval is pushed to
 * Game.m_saveInterval at bind time and again on every change.
 */
using BepInEx.Configuration;

namespace AsyncSave.Config
{
    internal static class Settings
    {
        public static ConfigEntry<int> SaveIntervalSeconds;
        public static ConfigEntry<LogLevel> Logging;
        public static ConfigEntry<bool> DeadZdoPruning;
        public static ConfigEntry<int> DeadZdoTtlSeconds;
        public static ConfigEntry<bool> WorldSaveEnabled;
        public static ConfigEntry<bool> AsyncManualSave;

        // Off by default.
        public static ConfigEntry<bool> AsyncFinalSave;
        public static ConfigEntry<int> SliceBudgetMs;
        public static ConfigEntry<bool> AdaptiveBudget;
        public static ConfigEntry<int> FrameHeadroomPercent;
        public static ConfigEntry<ReconcileMode> DeltaReconciliation;
        // The character (.fch) save moved off the main thread.
        public static ConfigEntry<bool> CharacterSaveEnabled;

        /// <summary>
        /// Both the default of SaveIntervalSeconds and the value at which ApplySaveInterval leaves
        /// the game's interval untouched.
        /// </summary>
        private const int VanillaSaveInterval = 1800;

        // BlockWorldSave / BlockCharacterSave raise these when this process cannot honour the
        // setting. The config entries themselves are left untouched, so nothing is written back
        // to the .cfg; the block lasts for the session only.
        private static bool _worldSaveBlocked;

        // See BlockWorldSave above.
        private static bool _characterSaveBlocked;

        // A runtime override for Reconcile, deliberately not a write into the config, so a
        // "Dirty" choice is never rewritten to FullScan on disk.
        private static bool _reconcileForcedFullScan;
        /// <summary>
        /// Only ever sets the flag; nothing in this class clears it, so WorldSaveOn stays false for
        /// the rest of the process.
        /// </summary>
        public static void BlockWorldSave()
        {
            _worldSaveBlocked = true;
        }

        public static void BlockCharacterSave()
        {
            _characterSaveBlocked = true;
        }

        /// <summary>
        /// One-way like the Block methods: from then on Reconcile returns FullScan whatever the
        /// config holds.
        /// </summary>
        public static void ForceFullScanReconcile()
        {
            _reconcileForcedFullScan = true;
        }

        /// <summary>
        /// True when the world save should take the async path: enabled in the config and not
        /// blocked for this session.
        /// </summary>
        public static bool WorldSaveOn => WorldSaveEnabled.Value && !_worldSaveBlocked;
        /// <summary>
        /// Same rule as WorldSaveOn: the config value must be true and the session block must not
        /// be raised.
        /// </summary>
        public static bool CharacterSaveOn => CharacterSaveEnabled.Value && !_characterSaveBlocked;

        /// <summary>What Reconcile reports to the reconciler: FullScan whenever ForceFullScanReconcile
        /// has been called this session, otherwise the config entry's own value.</summary>
        public static ReconcileMode Reconcile => _reconcileForcedFullScan ? ReconcileMode.FullScan : DeltaReconciliation.Value;

        /// <summary>Debug - the level that produces the per-phase timings.</summary>
        public static bool LogTimings => Logging.Value >= LogLevel.Debug;

        /// <summary>
        /// Each cfg.Bind call returns the stored value when the key exists in the file, otherwise
        /// the default given here.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // AcceptableValueRange makes BepInEx clamp out-of-range values, e.g. a stored 5 is
            // read as 10 and 100000 as 86400.
            SaveIntervalSeconds = cfg.Bind(
                "1 - General",
                "Save interval (seconds)",
                VanillaSaveInterval,
                new ConfigDescription(
                    "How often the world auto-saves, in seconds. Vanilla default is 1800 (30 minutes). " +
                    "Values below 60 disable the pre-save warning message but the save itself still works. " +
                    "Applied immediately - no restart required. Left at 1800 this does not touch the " +
                    "interval at all, so another mod setting it still wins.",
                    new AcceptableValueRange<int>(10, 86400)));

            // No range is given, so any LogLevel member is accepted; LogTimings only turns on at
            // Debug.
            Logging = cfg.Bind(
                "1 - General",
                "Logging",
                LogLevel.Simple,
                "Amount of information written to the log per save. Debug adds per-phase timings.");

            DeadZdoPruning = cfg.Bind(
                "1 - General",
                "Prune dead ZDO records",
                true,
                "Expire the server's table of recently-destroyed ZDOs instead of letting it grow for the whole " +
                "session. Vanilla adds an entry for every destroyed ZDO and only ever clears the table when a " +
                "world loads, but reads it for one purpose: rejecting a create for a ZDO that died while a " +
                "client's packet was in flight. On a busy large world that is millions of entries retained to " +
                "answer a question about the last few seconds. Server-side only; a client never fills this table.");

            DeadZdoTtlSeconds = cfg.Bind(
                "1 - General",
                "Dead ZDO record lifetime (seconds)",
                60,
                new ConfigDescription(
                    "How long a destroyed ZDO stays in that table before being pruned. It only has to outlast a " +
                    "client's round-trip, so the default is already far more than needed. Raise it if you see " +
                    "destroyed objects reappearing on very high-latency clients.",
                    new AcceptableValueRange<int>(30, 3600)));

            WorldSaveEnabled = cfg.Bind(
                "2 - World Save",
                "Enabled",
                true,
                "Spread the world (ZDO) save across frames instead of stalling on it. Only ever runs " +
                "on the server or a host - a pure client ignores this. Turning this off restores the " +
                "vanilla save path completely. The mod also stands this down by itself, for the session " +
                "only, if it cannot patch ZNet.SaveWorld or the host is big-endian - this setting is " +
                "never rewritten on disk.");

            AsyncManualSave = cfg.Bind(
                "2 - World Save",
                "Async manual saves",
                true,
                "Use the async save path for the in-game menu's Save button (which vanilla only takes in " +
                "single-player, or on a host with no connected players). Turn this off to have the Save " +
                "button block until the world is on disk. The /save console command is already " +
                "asynchronous in vanilla and is unaffected either way. Shutdown, logout and quit are not " +
                "affected by this setting - see 'Async final save'.");

            AsyncFinalSave = cfg.Bind(
                "2 - World Save",
                "Async final save",
                false,
                "Take the world save made at shutdown - logout, quit, or stopping a server - through " +
                "this mod's serializer instead of vanilla's, which first deep-clones every object in the " +
                "world. From the menu's Logout and Quit, the logout or quit is held while an async save " +
                "runs flat out with the game still drawing frames, and goes ahead once it has landed; a " +
                "short final pass then catches whatever changed meanwhile. Any other shutdown - a " +
                "dedicated server being stopped, the window being closed - cannot be held, so the save " +
                "runs start to finish inside the shutdown, where vanilla's would have. Off leaves the " +
                "final save exactly as vanilla does it.");

            SliceBudgetMs = cfg.Bind(
                "2 - World Save",
                "Slice budget (ms)",
                2,
                new ConfigDescription(
                    "Upper bound on the main-thread time budget per snapshot slice. Lower = smoother " +
                    "frames, longer total snapshot time. With the adaptive budget on this is a ceiling, " +
                    "not a target - a slice only ever gets whatever the frame had left over.",
                    new AcceptableValueRange<int>(1, 33)));

            AdaptiveBudget = cfg.Bind(
                "2 - World Save",
                "Adaptive budget",
                true,
                "Scale each slice to the frame time the game is not already using, instead of spending " +
                "the full slice budget unconditionally. On frames that have already missed the target " +
                "framerate the snapshot does almost nothing, so a save costs little when the game is " +
                "struggling - at the price of a longer save window. Turn off for a fixed budget and the " +
                "shortest possible save.");

            // Stored as a whole percent from 5 to 200; at 25, a 4 ms frame may grow by 4 × 25 /
            // 100 = 1 ms.
            FrameHeadroomPercent = cfg.Bind(
                "2 - World Save",
                "Frame headroom (%)",
                25,
                new ConfigDescription(
                    "How much longer a frame is allowed to take while a save runs, as a percentage of " +
                    "what that frame costs without us. 25 means a 4 ms frame may become 5 ms. This is " +
                    "what keeps the cost proportional: budgeting against a flat 60 FPS target authorises " +
                    "a 4x frame-time increase on a machine already running at 230 FPS. Lower = smoother " +
                    "but longer saves. Ignored when the adaptive budget is off.",
                    new AcceptableValueRange<int>(5, 200)));

            DeltaReconciliation = cfg.Bind(
                "2 - World Save",
                "Reconcile mutations",
                ReconcileMode.Dirty,
                "Re-serialize any ZDO whose DataRevision changed during snapshot yields, so a save is not " +
                "one revision stale for mutations that land mid-snapshot. Dirty re-serializes only what the " +
                "revision hooks flagged and costs nothing on an idle world. FullScan re-checks every ZDO " +
                "against live state - correct regardless of hook coverage, but it walks the whole world " +
                "every save. The mod switches to FullScan by itself, for the session only, if the revision " +
                "hooks are not attached.");

            CharacterSaveEnabled = cfg.Bind(
                "3 - Character Save",
                "Enabled",
                true,
                "Move the character (.fch) save off the main thread: bulk-copy the minimap instead of " +
                "writing 8 million bools one at a time, then compress, hash and write on a worker. Runs " +
                "wherever there is a local player, and also covers a dedicated server's own profile write. " +
                "Quitting and logging out still save synchronously and in full before the scene goes away; " +
                "only the map step takes the faster path there. The mod stands this down by itself, for the " +
                "session only, if the .fch layout is not the one this build was written against - this " +
                "setting is never rewritten on disk.");

            // Applied once at bind so the stored value takes effect without waiting for a change
            // event.
            ApplySaveInterval();

            // Sender and event args are discarded; every change re-runs the same comparison
            // against 1800.
            SaveIntervalSeconds.SettingChanged += (_, __) => ApplySaveInterval();
        }

        private static void ApplySaveInterval()
        {
            // Example: 600 sets Game.m_saveInterval to 600, while 1800 returns here and leaves
            // whatever value the game or another mod set.
            if (SaveIntervalSeconds.Value == VanillaSaveInterval)
                return;

            Game.m_saveInterval = SaveIntervalSeconds.Value;
        }
    }
}
