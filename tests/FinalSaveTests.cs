/*
 * The async final save at logout and quit, and the shutdown safety net, driven through the game's
 * calls and frames; then the branches they rest on.
 */
using System.Collections.Generic;
using AsyncSave.Config;
using AsyncSave.Profile;
using AsyncSave.Snapshot;
using UnityEngine;
using Xunit;

public class FinalSaveTests
{
    /// <summary>Frames until the game has left the world, with edits and removals before each.</summary>
    private static Dictionary<ZDOID, string> RunHeld(TestHost t)
    {
        Dictionary<ZDOID, string> expected = null;
        // Capped at 3000 frames so a save that never lands fails the null check below; expected is
        // taken after each round of changes, so it holds the world as of the frame in which the
        // game left.
        for (int frames = 0; Game.instance != null && frames < 3000; frames++)
        {
            t.Host.Edit(2);
            t.Host.Destroy(1);
            expected = TestHost.Objects();
            t.Host.Frame();
        }
        Assert.Null(Game.instance);
        return expected;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AsyncFinalSave_HoldsLogoutOrQuitUntilTheSaveLands_AndEverythingLoadsBack(bool quit)
    {
        using var t = new TestHost();
        Settings.AsyncFinalSave.Value = true;
        TestHost.SlowSnapshots();
        t.Host.Spawn(4000);
        t.Host.Explore(300);
        t.Host.Frames(1);
        // Taken after one frame and compared at the end with the map data of the reloaded profile.
        var map = Minimap.instance.GetMapData();

        if (quit) Menu.instance.QuitGame();
        else Game.instance.Logout();
        // Game.instance still set after the call shows the logout or quit is held, with both
        // dialogs hidden while it is.
        Assert.NotNull(Game.instance);
        Assert.True(SliceBudget.Rush);
        Assert.False(Menu.instance.m_logoutDialog.gameObject.activeSelf);
        Assert.False(Menu.instance.m_quitDialog.gameObject.activeSelf);
        Assert.Contains($"AsyncSave: holding {(quit ? "quit" : "logout")} for the async final save.", t.Log);
        Assert.Contains("[HUD Center] Saving world...", t.Log);

        var expected = RunHeld(t);
        // hasQuit is set only in the quit case; after a logout the game is gone but the process
        // runs on.
        Assert.Equal(quit, Application.hasQuit);
        Assert.Contains("AsyncSave: async final save landed after", t.Log);
        Assert.Contains("(final save: snapshot run to completion + save thread Join)", t.Log);

        // Restart reloads from disk, so the objects must match those seen before the last frame,
        // with the logout point and map kept.
        t.Restart();
        TestHost.AssertSameWorld(expected, TestHost.Objects());
        var world = Game.instance.m_playerProfile.m_worldData[ZNet.instance.GetWorldUID()];
        Assert.True(world.m_haveLogoutPoint);
        Assert.Equal(map, world.m_mapData);
    }

    [Fact]
    public void Shutdown_SettlesTheCharacterSave_AndStopAllFinishesTheSnapshotSynchronously()
    {
        using var t = new TestHost();
        TestHost.SlowSnapshots();
        t.Host.Spawn(3000);
        t.Host.Autosave();
        t.Host.Frame();
        Assert.True(SnapshotState.InProgress);
        Assert.True(ProfileSave.Active);
        t.Host.Edit(20);
        t.Host.Destroy(5);
        var expected = TestHost.Objects();

        // A dedicated server being stopped.
        ZNet.instance.StopAll();
        Assert.Contains("AsyncSave snapshot aborted: preempted by shutdown save", t.Log);
        Assert.False(SnapshotState.InProgress);
        Assert.Equal(0, SnapshotState.EntryCount);
        Assert.False(ProfileSave.Active);
        t.Restart();
        TestHost.AssertSameWorld(expected, TestHost.Objects());

        // The window closed with a character save in flight.
        t.Host.Character();
        Assert.True(ProfileSave.Active);
        // The in-flight character save must land during Quit, which the logout point after Restart
        // confirms.
        t.Host.Quit();
        // A process exit leaves the patches in place.
        Assert.NotNull(HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(ZNet), nameof(ZNet.SaveWorld))));
        Assert.Contains("AsyncSave: landed the in-flight character save", t.Log);
        Assert.Contains("(sync path: vanilla PrepareSave + save thread Join)", t.Log);
        t.Restart();
        Assert.True(Game.instance.m_playerProfile.m_worldData[ZNet.instance.GetWorldUID()].m_haveLogoutPoint);
    }

    // ---- the branches ----

    [Fact]
    public void QuitWhileALogoutIsHeld_TurnsItIntoAQuit()
    {
        using var t = new TestHost();
        Settings.AsyncFinalSave.Value = true;
        TestHost.SlowSnapshots();
        t.Host.Spawn(3000);
        Game.instance.Logout();
        // A quit after a held logout is only noted: hasQuit stays false until the final save lands
        // within the 3000 frames.
        Menu.instance.QuitGame();
        Assert.Contains("quit requested while holding a logout; the game will quit once the final save lands.", t.Log);
        Assert.False(Application.hasQuit);
        t.Host.Frames(3000);
        Assert.True(Application.hasQuit);
    }

    [Fact]
    public void CanRun_RefusesAClient_AndASessionThatDoesNotSave()
    {
        using var t = new TestHost();
        Settings.AsyncFinalSave.Value = true;
        t.Host.Spawn(100);
        // As a client the logout is not held, so Game.instance is gone inside the call.
        ZNet.instance.m_isServer = false;
        Game.instance.Logout();
        Assert.Null(Game.instance);

        t.Restart();
        // With NoSaving the quit is not held either: hasQuit is set inside the call and no holding
        // line is logged.
        SaveSystem.s_sessionFlags = SaveSystemSessionFlags.NoSaving;
        Menu.instance.QuitGame();
        Assert.True(Application.hasQuit);
        Assert.DoesNotContain("AsyncSave: holding", t.Log);
    }

    [Fact]
    public void ASnapshotInFlight_IsJoinedByALogout_AndSupersededByAnUnheldFinalSave()
    {
        using var t = new TestHost();
        Settings.AsyncFinalSave.Value = true;
        TestHost.SlowSnapshots();
        t.Host.Spawn(3000);
        t.Host.Autosave();
        Assert.True(SnapshotState.InProgress);
        // The autosave already running is joined by the logout instead of being started again.
        Game.instance.Logout();
        Assert.Contains("holding logout for the async final save, joining the save already in progress.", t.Log);
        RunHeld(t);

        t.Restart();
        t.Host.Edit(100);
        t.Host.Autosave();
        t.Host.Frame();
        Assert.True(SnapshotState.InProgress);
        var expected = TestHost.Objects();
        // Application.Quit with no held logout must supersede the running snapshot, and the reload
        // must still match the objects taken after the edits.
        Application.Quit();
        Assert.Contains("AsyncSave snapshot aborted: superseded by the final save", t.Log);
        t.Restart();
        TestHost.AssertSameWorld(expected, TestHost.Objects());
    }
}
