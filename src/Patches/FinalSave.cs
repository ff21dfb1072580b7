using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using AsyncSave.Config;
using AsyncSave.Snapshot;
using AsyncSave.Util;

namespace AsyncSave.Patches
{
    /// <summary>
    /// The async final save: a logout or quit that would save the world synchronously is held
    /// while an ordinary async world save runs. It is released once that save has landed, or once
    /// the timeout has passed.
    /// </summary>
    internal static class FinalSave
    {
        /// <summary>
        /// Long enough for a final save that is already being written to land, while a wedged save
        /// disk still gets the game back.
        /// </summary>
        private const double TimeoutSeconds = 300.0;
        private const double NoticeEverySeconds = 3.0;

        private enum Held
        {
            None,
            Logout,
            Quit,
        }

        private static Held _held = Held.None;

        /// <summary>
        /// Clocked from when the hold starts.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch _clock = new System.Diagnostics.Stopwatch();
        private static double _lastNotice;

        // The arguments of that ContinueLogout call, re-issued unchanged on release.
        private static bool _save;
        private static bool _shouldExit;
        private static bool _changeToStartScene;

        // Set for exactly the call we re-enter, so the patches let it through.
        private static bool _releasing;

        /// <summary>
        /// True while the async final save is enabled and the game is shutting down.
        /// </summary>
        public static bool OwnsShutdownSave
        {
            get
            {
                if (!Settings.AsyncFinalSave.Value) return false;
                Game game = Game.instance;
                return game != null && game.IsShuttingDown();
            }
        }

        public static void Reset()
        {
            _held = Held.None;
            _clock.Reset();
            SliceBudget.Rush = false;
        }

        /// <summary>
        /// The game shut down while we were still holding. Let the shutdown have our session
        /// instead: its own save finishes what ours was doing.
        /// </summary>
        public static void OnShutdownStarted()
        {
            if (_held == Held.None) return;

            Log.Warn("AsyncSave: the game shut down while the async final save was still running; the " +
                "shutdown save will finish it in one pass.");
            Unhold();
        }

        /// <summary>Polled from Game.Update: watches the save, then releases.</summary>
        public static void Pump()
        {
            if (_held == Held.None) return;

            bool timedOut = _clock.Elapsed.TotalSeconds > TimeoutSeconds;
            if (!timedOut && SaveInFlight())
            {
                ShowNotice();
                return;
            }

            if (timedOut)
                Log.Error($"AsyncSave: the async final save did not finish within {TimeoutSeconds:0} s. " +
                    "Letting shutdown continue; its own save will redo it in one pass.");
            else if (Settings.Logging.Value != LogLevel.Off)
                Log.Info($"AsyncSave: async final save landed after {_clock.Elapsed.TotalSeconds:0.0} s; " +
                    "continuing shutdown.");
            Release();
        }

        private static bool CanRun()
        {
            if (!Settings.AsyncFinalSave.Value || !Settings.WorldSaveOn) return false;

            ZNet zNet = ZNet.instance;
            Game game = Game.instance;
            if (zNet == null || game == null) return false;
            if (game.IsShuttingDown() || zNet.HaveStopped) return false;

            if (!zNet.IsServer() || ZNet.World == null) return false;   // a client has nothing to save
            if (ZNet.m_loadError) return false;                         // vanilla writes no world then
            if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.NoSaving)) return false;
            if (ZoneSystem.instance == null || ZoneSystem.instance.SkipSaving()) return false;
            if (DungeonDB.instance == null || DungeonDB.instance.SkipSaving()) return false;

            return true;
        }

        private static bool SaveInFlight()
        {
            if (SnapshotState.InProgress) return true;

            ZNet zNet = ZNet.instance;
            return zNet != null && zNet.m_saveThread != null && zNet.m_saveThread.IsAlive;
        }

        private static void Hold(Held kind)
        {
            _held = kind;
            _clock.Restart();
            _lastNotice = double.NegativeInfinity;
            SliceBudget.Rush = true;

            // Join the save already in progress, or start one to wait for.
            bool joined = SaveInFlight();
            if (!joined) ZNet.instance.Save(false, false, false);

            if (Settings.Logging.Value != LogLevel.Off)
                Log.Info($"AsyncSave: holding {(kind == Held.Quit ? "quit" : "logout")} for the async " +
                    "final save" + (joined ? ", joining the save already in progress." : "."));

            // The menu is on its way either way, so its dialogs are closed.
            Menu menu = Menu.instance;
            if (menu != null)
            {
                menu.m_logoutDialog.gameObject.SetActive(false);
                menu.m_quitDialog.gameObject.SetActive(false);
            }

            ShowNotice();
        }

        private static void Unhold()
        {
            _held = Held.None;
            SliceBudget.Rush = false;
        }

        private static void ShowNotice()
        {
            double now = _clock.Elapsed.TotalSeconds;
            if (now - _lastNotice < NoticeEverySeconds) return;
            _lastNotice = now;
            try
            {
                MessageHud hud = MessageHud.instance;
                if (hud != null) hud.ShowMessage(MessageHud.MessageType.Center, "Saving world...");
            }
            catch (Exception e)
            {
                // The hold is the point, not the notice.
                Log.Debug("AsyncSave: could not show the saving notice. " + e.Message);
            }
        }

        private static void Release()
        {
            Held kind = _held;
            Unhold();

            if (kind == Held.Quit)
            {
                // Again through QuitGame proper, so whatever it does here is what it always does.
                Menu menu = Menu.instance;
                _releasing = true;
                try
                {
                    if (menu != null) menu.QuitGame();
                    else UnityEngine.Application.Quit();
                }
                finally { _releasing = false; }
                return;
            }

            Game game = Game.instance;
            if (game == null || game.IsShuttingDown()) return;

            _releasing = true;
            try { game.ContinueLogout(_save, _shouldExit, _changeToStartScene); }
            finally { _releasing = false; }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.ContinueLogout))]
        internal static class GameContinueLogout
        {
            private static bool Prefix(bool save, bool shouldExit, bool changeToStartScene)
            {
                if (_releasing) return true;
                try
                {
                    if (_held != Held.None) return false;   // swallowed; released from Pump

                    if (!save || !CanRun()) return true;

                    _save = save;
                    _shouldExit = shouldExit;
                    _changeToStartScene = changeToStartScene;
                    Hold(Held.Logout);
                    return false;
                }
                catch (Exception e)
                {
                    Log.Error($"AsyncSave: async final save could not hold the logout, letting it " +
                        $"through. {e}");
                    Unhold();
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(Menu), nameof(Menu.QuitGame))]
        internal static class MenuQuitGame
        {
            /// <summary>False skips QuitGame's body.</summary>
            private static bool Prefix()
            {
                if (_releasing) return true;
                try
                {
                    if (_held != Held.None)
                    {
                        // A logout is holding; convert it, so the quit happens once that save lands.
                        if (_held == Held.Logout)
                        {
                            _held = Held.Quit;
                            Log.Info("AsyncSave: quit requested while holding a logout; the game will " +
                                "quit once the final save lands.");
                        }
                        return false;
                    }

                    if (!CanRun()) return true;

                    // When disk space is short, vanilla's own "out of disk" handling takes the quit.
                    if (!ZNet.instance.EnoughDiskSpaceAvailable(out _, false, null))
                        return true;

                    Hold(Held.Quit);
                    return false;
                }
                catch (Exception e)
                {
                    Log.Error($"AsyncSave: async final save could not hold the quit, letting it " +
                        $"through. {e}");
                    Unhold();
                    return true;
                }
            }
        }
    }
}
