/*
 * Sets up the save plugin when the game loads it. Awake routes logging to the BepInEx logger and
 * binds the settings. It blocks world and character saves on a big-endian runtime, and blocks
 * character saves when the profile format check fails. It then starts SaveIo, applies the Harmony
 * patches and checks that the ZDO revision postfixes are attached. Update runs three pumps each
 * frame. OnDestroy drains profile saves and stops SaveIo, and it removes the patches only when the
 * application is not quitting.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AsyncSave
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInIncompatibility("org.bepinex.plugins.smoothsave")]
    public class AsyncSavePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "BralaDex.AsyncSave";
        public const string PluginName = "AsyncSave";
        public const string PluginVersion = "0.7.0";

        private Harmony _harmony;
        private static bool _quitting;

        public void Awake()
        {
            // This is set first so that every later Log call in Awake reaches the logger, because
            // Log drops messages while Source is null.
            Util.Log.Source = Logger;
            // This is subscribed early so that _quitting is already true when OnDestroy runs
            // during application shutdown.
            Application.quitting += OnQuitting;
            AsyncSave.Config.Settings.Bind(Config);
            if (!BitConverter.IsLittleEndian)
            {
                // On a big-endian host the snapshot serializer would produce a world file
                // the game refuses to load. Block rather than emit a corrupt save.
                AsyncSave.Config.Settings.BlockWorldSave();
                AsyncSave.Config.Settings.BlockCharacterSave();
                Util.Log.Error("AsyncSave: big-endian runtime detected. " +
                               "Async save disabled - the snapshot serializer " +
                               "would produce an unloadable world file.");
            }

            _ = Utils.persistantDataPath;
            // A failed check blocks only character saves. World saving is not affected here.
            if (!Profile.ProfileFormat.Verify())
            {
                AsyncSave.Config.Settings.BlockCharacterSave();
            }

            Profile.SaveIo.Start();

            _harmony = new Harmony(PluginGUID);
            // VerifyRevisionHooks has to run after PatchAll, because it reads the patch info that
            // PatchAll creates.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            VerifyRevisionHooks();
            Util.Log.Info($"AsyncSave {PluginVersion} loaded.");
        }

        /// <summary>
        /// Patch annotations are resolved by name at runtime, so a renamed game method makes
        /// PatchAll skip the postfix silently. Without the ZDO revision hooks, dirty reconciliation
        /// cannot see mid-snapshot mutations, so reconciliation is forced to a full scan instead.
        /// </summary>
        private void VerifyRevisionHooks()
        {
            string missing = null;
            NoteIfUnhooked(AccessTools.DeclaredMethod(typeof(ZDO), nameof(ZDO.IncreaseDataRevision)),
                "ZDO.IncreaseDataRevision", ref missing);
            NoteIfUnhooked(AccessTools.DeclaredMethod(typeof(ZDO), nameof(ZDO.Deserialize)),
                "ZDO.Deserialize", ref missing);
            if (missing == null)
            {
                return;
            }

            AsyncSave.Config.Settings.ForceFullScanReconcile();
            Util.Log.Error($"AsyncSave: the ZDO revision hook on {missing} is not attached. " +
                "Dirty reconciliation cannot see mid-snapshot mutations without it and would save " +
                "them one revision stale, so 'Reconcile mutations' has been forced to FullScan " +
                "(correct, but it walks the whole world every save). This means either the game " +
                "renamed the method or the mod was built without Patches/ZdoRevisionPatches.cs.");
        }

        /// <summary>
        /// A target that did not resolve (null) counts as unhooked. So does a method whose
        /// postfixes all belong to other Harmony ids. Each miss is appended to missing, so two
        /// misses read "ZDO.IncreaseDataRevision and ZDO.Deserialize".
        /// </summary>
        private static void NoteIfUnhooked(MethodBase target, string label, ref string missing)
        {
            bool hooked = false;
            HarmonyLib.Patches patches = target == null ? null : Harmony.GetPatchInfo(target);
            if (patches != null)
            {
                foreach (Patch p in patches.Postfixes)
                {
                    // The match is on owner id, so a postfix that another Harmony instance puts on
                    // the same method does not count.
                    if (p.owner == PluginGUID)
                    {
                        hooked = true;
                        break;
                    }
                }
            }
            if (hooked)
            {
                return;
            }
            missing = missing == null ? label : $"{missing} and {label}";
        }

        /// <summary>
        /// The pumps run in a fixed order each frame: profile saves, then the dead-ZDO pruner, then
        /// the final save.
        /// </summary>
        public void Update()
        {
            Profile.ProfileSave.Pump();
            Patches.DeadZdoPruner.Pump();
            Patches.FinalSave.Pump();
        }

        private static void OnQuitting() { _quitting = true; }

        public void OnDestroy()
        {
            // Pending profile saves are drained before SaveIo is stopped.
            Profile.ProfileSave.DrainToDisk();
            Profile.SaveIo.Stop();
            // On application quit, the handler and the patches stay in place. They are removed
            // only when the plugin is destroyed some other way.
            if (_quitting) { return; }
            Application.quitting -= OnQuitting;
            _harmony?.UnpatchSelf();
        }
    }
}
