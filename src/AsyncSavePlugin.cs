/*
 * Loads the mod and connects its parts. Logging goes to BepInEx and the settings are read. The
 * world and character async paths are blocked when the runtime is big-endian or the profile codec
 * check fails. The background writer then starts, every Harmony patch in the assembly is applied,
 * and the revision postfixes are checked; if one is not attached, a full-scan reconcile is forced.
 * Each frame the pending work is pumped on the main thread, and on destroy unwritten saves are
 * drained before the writer stops.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using System.Reflection;
using AsyncSave.Config;
using AsyncSave.Profile;
using AsyncSave.Util;
using AsyncSave.Patches;

namespace AsyncSave
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInIncompatibility("org.bepinex.plugins.smoothsave")]
    public class AsyncSavePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "BralaDex.AsyncSave";
        public const string PluginName = "AsyncSave";
        public const string PluginVersion = "0.9.0";

        private Harmony _harmony;

        public void Awake()
        {
            // Assigned first so that every later step, including the errors below, reaches the
            // log; Log calls made before this are dropped.
            Log.Source = Logger;
            // Recorded so OnDestroy can tell a process exit from a plugin unload.
            Application.quitting += OnQuitting;
            Settings.Bind(Config);

            if (!System.BitConverter.IsLittleEndian)
            {
                // The snapshot serializer writes primitives in the runtime's byte order.
                // A big-endian file would not load, so the async paths stay blocked and
                // saves stay exactly as vanilla.
                Settings.BlockWorldSave();
                Settings.BlockCharacterSave();
                Log.Error("AsyncSave: big-endian runtime detected. Async save disabled - the snapshot serializer would produce an unloadable world file.");
            }

            // Resolve the persistent data path once, on the main thread, then confirm the
            // profile codec still matches the game's layouts. On mismatch the character
            // path is blocked and vanilla saving keeps working.
            _ = Utils.persistantDataPath;
            if (!ProfileFormat.Verify())
            {
                Settings.BlockCharacterSave();
            }

            SaveIo.Start();

            _harmony = new Harmony(PluginGUID);
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            // Must follow PatchAll, because it reads the patch info Harmony records when patches
            // are applied.
            VerifyRevisionHooks();

            Log.Info($"{PluginName} {PluginVersion} loaded.");
        }

        /// <summary>
        /// Collects the labels of revision targets that lack this plugin's postfix; a single
        /// missing hook is enough to force the full-scan reconcile.
        /// </summary>
        private void VerifyRevisionHooks()
        {
            string missing = null;
            NoteIfUnhooked(
                AccessTools.DeclaredMethod(typeof(ZDO), nameof(ZDO.IncreaseDataRevision)),
                "ZDO.IncreaseDataRevision", ref missing);
            NoteIfUnhooked(
                AccessTools.DeclaredMethod(typeof(ZDO), nameof(ZDO.Deserialize)),
                "ZDO.Deserialize", ref missing);
            if (missing == null)
            {
                return;
            }

            // Harmony skips patches it cannot resolve without an error, so fall back to
            // the full scan when a revision postfix is not attached.
            Settings.ForceFullScanReconcile();
            Log.Error($"{PluginName}: the ZDO revision hook on {missing} is not attached. " +
                "Dirty reconciliation cannot see mid-snapshot mutations without it and " +
                "would save them one revision stale, so 'Reconcile mutations' has been " +
                "forced to FullScan (correct, but it walks the whole world every save). " +
                "This means either the game renamed the method or the mod was built " +
                "without Patches/ZdoRevisionPatches.cs.");
        }

        /// <summary>
        /// Appends the label when the target did not resolve (null) or has no postfix whose owner
        /// is PluginGUID; postfixes from other Harmony owners do not count.
        /// </summary>
        private static void NoteIfUnhooked(MethodBase target, string label,
            ref string missing)
        {
            bool ourPatch = false;
            var patches = target == null ? null : Harmony.GetPatchInfo(target);
            if (patches != null)
            {
                foreach (var p in patches.Postfixes)
                {
                    if (p.owner == PluginGUID) { ourPatch = true; break; }
                }
            }
            if (ourPatch)
            {
                return;
            }
            // With both hooks missing, the result reads "ZDO.IncreaseDataRevision and
            // ZDO.Deserialize".
            missing = missing == null ? label : missing + " and " + label;
        }

        /// <summary>
        /// Unity calls this once per frame, so the three pumps advance on the main thread in this
        /// fixed order.
        /// </summary>
        public void Update()
        {
            ProfileSave.Pump();
            DeadZdoPruner.Pump();
            FinalSave.Pump();
        }

        /// <summary>
        /// Static so the handler registered in Awake can set it; it becomes true only after
        /// Application.quitting has fired.
        /// </summary>
        private static bool _quitting;

        private static void OnQuitting() { _quitting = true; }

        public void OnDestroy()
        {
            // Any world/character write not already on disk is finished on this thread.
            ProfileSave.DrainToDisk();

            // Runs after the drain, so the writer is stopped only once outstanding writes have
            // been finished.
            SaveIo.Stop();
            if (_quitting)
            {
                // The process is exiting; the patches are left in place.
                return;
            }
            // On a plugin unload, the quit handler is detached and this id's patches are removed;
            // _harmony is null if Awake never reached patching.
            Application.quitting -= OnQuitting;
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }
}
