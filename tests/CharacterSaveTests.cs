/*
 * The character save off the main thread, the bulk map save and the format check, through the
 * plug-in as loaded; then MapSnapshot, ProfileSave.DrainToDisk and the SaveIo worker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using AsyncSave.Config;
using AsyncSave.Profile;
using UnityEngine;
using Xunit;

public class CharacterSaveTests
{
    [Fact]
    public void CharacterSave_IsWrittenOffTheMainThread_AsTheVanillaFileByteForByte()
    {
        using var t = new TestHost();
        t.Host.Explore(400);
        t.Host.Pin("home");
        var profile = Game.instance.m_playerProfile;
        var path = profile.GetPath();
        int finished = 0;
        // SavingFinished is a static event, so this handler stays subscribed; the count is zeroed
        // after the warm-up save so that only the async save's signal is checked.
        PlayerProfile.SavingFinished += () => finished++;

        // A first save creates the world-key playtime entries both files below will carry.
        Settings.CharacterSaveEnabled.Value = false;
        t.Host.Character();
        Settings.CharacterSaveEnabled.Value = true;
        finished = 0;

        t.Host.Character();
        // Kept so the equal timestamp read below shows that the dropped request did not write the
        // file.
        var written = File.GetLastWriteTimeUtc(path);
        Assert.True(ProfileSave.Active);
        // A request while one is in flight is dropped: the timer is reset and the logout point kept.
        Game.instance.m_saveTimer = 100f;
        Game.instance.SavePlayerProfile(true);
        Assert.Equal(0f, Game.instance.m_saveTimer);
        Assert.True(profile.m_worldData[ZNet.instance.GetWorldUID()].m_haveLogoutPoint);
        Assert.Equal(written, File.GetLastWriteTimeUtc(path));

        // Wait must report pending work; frames then run until the save is no longer active,
        // capped at 600 so a save that never finishes fails the test instead of hanging.
        Assert.True(t.Host.Wait() > 0);
        for (int frames = 0; ProfileSave.Active && frames < 600; frames++) t.Host.Frame();
        Assert.Equal(1, finished);
        Assert.False(ProfileSave.Active);
        Assert.False(File.Exists(path + ".new"));
        Assert.True(File.Exists(path + ".old"));

        // Playtime since the last save is counted for every world key the game counts.
        profile.m_lastSaveLoad = DateTime.Now.AddSeconds(-100);
        t.Host.Character();
        t.Host.Wait();
        var keys = profile.m_playerStats[0].m_knownWorldKeys;
        for (int i = 0; i < ProfileFormat.GlobalKeyCount; i++)
            Assert.Contains(keys, kv => kv.Key.StartsWith(((GlobalKeys)i).ToString().ToLower() + " ") && kv.Value >= 100f);

        // The playtime save is settled first, so the bytes kept below come from one fresh async
        // save.
        for (int frames = 0; ProfileSave.Active && frames < 600; frames++) t.Host.Frame();
        t.Host.Character();
        t.Host.Wait();
        var asyncFile = File.ReadAllBytes(path);

        // With the setting off the game's own path writes, within the call, the same bytes.
        Settings.CharacterSaveEnabled.Value = false;
        // Deleting the file first means the comparison reads only bytes that the game's own path
        // wrote.
        File.Delete(path);
        t.Host.Character();
        Assert.Equal(File.ReadAllBytes(path), asyncFile);

        // A new profile loaded from disk shows the bytes also read back, with the map data intact.
        var loaded = new PlayerProfile(Host.CharacterName);
        Assert.True(loaded.Load());
        Assert.Equal(profile.m_worldData[ZNet.instance.GetWorldUID()].m_mapData, loaded.m_worldData[ZNet.instance.GetWorldUID()].m_mapData);
    }

    [Fact]
    public void MapSave_TakesTheBulkPath_AndSetsTheGamesMapData()
    {
        using var t = new TestHost();
        // Debug level is set so the timing line checked below is logged.
        Settings.Logging.Value = LogLevel.Debug;
        t.Host.Explore(2000);
        t.Host.Pin("camp");
        Minimap.instance.SaveMapData();
        Assert.Contains("AsyncSave timing: sync map capture + compress (main thread)", t.Log);
        Assert.Equal(Minimap.instance.GetMapData(), Game.instance.m_playerProfile.m_worldData[ZNet.instance.GetWorldUID()].m_mapData);
    }

    [Fact]
    public void FormatCheck_PassesOnTheGame_AndOnlyThenDoesTheCharacterSaveRunAsync()
    {
        using var t = new TestHost();
        Assert.True(ProfileFormat.Verify());
        Assert.True(Settings.CharacterSaveOn);

        // With the async path blocked the save must finish inside the call: the file exists at
        // once and nothing is in flight.
        Settings.BlockCharacterSave();
        var path = Game.instance.m_playerProfile.GetPath();
        t.Host.Character();
        Assert.True(File.Exists(path));
        Assert.False(ProfileSave.Active);
    }

    // ---- the rules the character save rests on ----

    [Fact]
    public void MapSnapshot_MatchesGetMapData_ForAnOddBitCount_AndLeavesUnsavedPinsOut()
    {
        using var t = new TestHost();
        var map = Minimap.instance;
        // A 10 by 10 texture gives 100 bits, not a multiple of 8 or 32, and the set bits lie on
        // both sides of each 32-bit boundary and in the last partial word.
        map.m_textureSize = 10;
        map.m_explored = new BitArray(100);
        map.m_exploredOthers = new BitArray(100);
        foreach (int bit in new[] { 0, 31, 32, 63, 64, 97, 99 }) map.m_explored[bit] = true;
        // A bit set only in the others layer, so the snapshot must carry that layer as well.
        map.m_exploredOthers[98] = true;
        map.m_pins.Add(new Minimap.PinData { m_name = "kept", m_pos = new Vector3(1f, 2f, 3f), m_type = Minimap.PinType.Home, m_checked = true, m_ownerID = 7, m_author = "me" });
        map.m_pins.Add(new Minimap.PinData { m_name = "dropped", m_save = false });
        ZNet.instance.m_publicReferencePosition = true;

        // The snapshot is compared after Reset, so the compressed result must not depend on
        // anything Reset clears.
        MapSnapshot.Capture(map);
        var snapshot = MapSnapshot.Compress();
        MapSnapshot.Reset();
        Assert.Equal(map.GetMapData(), snapshot);
        // GetMapData is unchanged without the unsaved pin, so both outputs leave out pins whose
        // m_save is false.
        map.m_pins.RemoveAt(1);
        Assert.Equal(map.GetMapData(), snapshot);
    }

    [Fact]
    public void DrainToDisk_LandsACharacterSaveInFlight()
    {
        using var t = new TestHost();
        var path = Game.instance.m_playerProfile.GetPath();
        t.Host.Character();
        Assert.True(ProfileSave.Active);
        // The file is absent while the save is in flight, so DrainToDisk must write it inside the
        // call.
        Assert.False(File.Exists(path));
        ProfileSave.DrainToDisk();
        Assert.False(ProfileSave.Active);
        Assert.True(Game.instance.m_playerProfile.Load());
        Assert.Contains("AsyncSave: landed the in-flight character save", t.Log);
    }

    [Fact]
    public void SaveIo_RunsJobsInOrder_AndDrainWaitsForThem()
    {
        using var t = new TestHost();
        var done = new List<int>();
        // Each job sleeps 20 ms so the queue is still busy when Busy is read; done is locked
        // because the jobs run off the test thread, and the order 0 to 4 shows they ran one after
        // another as queued.
        for (int i = 0; i < 5; i++)
        {
            int job = i;
            SaveIo.Enqueue(() =>
            {
                Thread.Sleep(20);
                lock (done) done.Add(job);
            });
        }
        Assert.True(SaveIo.Busy);
        Assert.True(SaveIo.Drain());
        Assert.False(SaveIo.Busy);
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, done);
    }
}
