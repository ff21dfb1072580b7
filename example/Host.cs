/*
 * The example host: plays the game executable's part around the plug-in. It points the game and
 * BepInEx at a data folder, loads the plug-in through the BepInEx loader, creates the game's
 * objects, loads the world saved there before, and then does what a player and the game would:
 * spawn, edit and destroy objects, explore, run frames, save, log out and quit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AsyncSave;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public sealed class Host
{
    public const float FrameSeconds = 1f / 60f;
    public const string WorldName = "example";
    public const string CharacterName = "player";
    /// <summary>Frames a logout, quit or wait may take before the host gives up on it.</summary>
    public const int MaxFrames = 100000;

    public static readonly int PortalPrefab = "portal".GetStableHashCode();
    private static readonly int[] Prefabs = { "tree".GetStableHashCode(), "rock".GetStableHashCode(), "wall".GetStableHashCode() };
    public static readonly int KeyHealth = "health".GetStableHashCode();
    public static readonly int KeyName = "name".GetStableHashCode();
    public static readonly int KeyCreated = "created".GetStableHashCode();
    public static readonly int KeyColor = "color".GetStableHashCode();
    public static readonly int KeyTurn = "turn".GetStableHashCode();
    public static readonly int KeyLevel = "level".GetStableHashCode();
    public static readonly int KeyInventory = "inventory".GetStableHashCode();
    /// <summary>Session-only: never saved.</summary>
    public static readonly int KeySeen = "seen".GetStableHashCode();

    public GameObject Main;
    public BaseUnityPlugin Plugin;
    public int LoadedObjects;
    public bool WorldLoaded;
    private readonly System.Random m_random = new System.Random(1234);
    private bool m_characterPending;
    private DateTime m_characterBefore;
    private ZDOID m_lastPortal = ZDOID.None;

    /// <summary>Starts the game on a data folder: BepInEx and its plug-ins first, then the game's
    /// objects and the world saved there before.</summary>
    public static Host Start(string dataFolder)
    {
        var host = new Host();
        Utils.persistantDataPath = Path.GetFullPath(dataFolder);
        Paths.ConfigPath = Path.Combine(Utils.persistantDataPath, "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        host.Plugin = Chainloader.LoadPlugins(typeof(AsyncSavePlugin).Assembly).Single();

        ZDOExtraData.s_sessionOnlyKeys.Add(KeySeen);
        ZNet.m_world = new World(WorldName, WorldName.GetStableHashCode());
        host.Main = new GameObject("_GameMain");
        host.Main.AddComponent<ZNet>();
        var zs = host.Main.AddComponent<ZoneSystem>();
        zs.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = "StartTemple" });
        zs.m_globalKeys.Add("deathpenalty casual");
        zs.m_globalKeys.Add("difficulty 2");
        host.Main.AddComponent<RandEventSystem>();
        host.Main.AddComponent<PersistentEventSystem>();
        host.Main.AddComponent<DungeonDB>();
        var game = host.Main.AddComponent<Game>();
        game.PortalPrefabHash.Add(PortalPrefab);
        game.m_playerProfile = new PlayerProfile(CharacterName) { m_playerName = "Example", m_playerID = 42 };
        game.m_playerProfile.Load();
        host.Main.AddComponent<Minimap>();
        host.Main.AddComponent<Menu>();
        host.Main.AddComponent<MessageHud>();
        host.Main.AddComponent<Player>();

        host.WorldLoaded = ZNet.instance.LoadWorld();
        host.LoadedObjects = ZDOMan.instance.m_objectsByID.Count;
        Console.WriteLine(!host.WorldLoaded ? $"World '{WorldName}' could not be loaded."
            : host.LoadedObjects > 0 || zs.m_generatedZones.Count > 0
                ? $"Loaded world '{WorldName}': {host.LoadedObjects} objects, {zs.m_generatedZones.Count} zones, {zs.m_globalKeys.Count} global keys."
                : $"Started a new world '{WorldName}'.");
        return host;
    }

    private static DateTime LastWrite(string path) => File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;

    public bool InWorld => Game.instance != null && ZDOMan.instance != null;

    /// <summary>A world write not yet landed, or a character save whose file is not yet written.</summary>
    public bool Saving =>
        (ZNet.instance != null && ZNet.instance.m_saveThread != null && ZNet.instance.m_saveThread.IsAlive) ||
        (ZDOMan.instance != null && ZDOMan.instance.m_currentSaveState != ZDOMan.SaveState.None) ||
        (m_characterPending && Game.instance != null && LastWrite(Game.instance.m_playerProfile.GetPath()) == m_characterBefore);

    /// <summary>When set, a frame lasts at least FrameSeconds of real time, as at 60 fps, so the
    /// save thread and the character writer get the time they would have between frames.</summary>
    public bool Paced = true;
    private readonly Stopwatch m_frameClock = Stopwatch.StartNew();

    /// <summary>One frame of the game.</summary>
    public void Frame()
    {
        if (Paced)
        {
            int rest = (int)(FrameSeconds * 1000f - m_frameClock.ElapsedMilliseconds);
            if (rest > 0) Thread.Sleep(rest);
        }
        m_frameClock.Restart();
        PlayerLoop.Frame(FrameSeconds);
    }

    public void Frames(int n)
    {
        for (int i = 0; i < n && !Application.hasQuit; i++) Frame();
    }

    /// <summary>Spawns persistent objects at seeded random places, some of them linked portals.</summary>
    public int Spawn(int n)
    {
        int portals = 0;
        var zs = ZoneSystem.instance;
        for (int i = 0; i < n; i++)
        {
            bool portal = m_random.Next(10) == 0;
            float y = m_random.Next(2) == 0 ? 0f : (float)m_random.NextDouble() * 50f;
            var pos = new Vector3(m_random.Next(-700, 700), y, m_random.Next(-700, 700));
            var zdo = ZDOMan.instance.CreateNewZDO(pos, portal ? PortalPrefab : Prefabs[m_random.Next(Prefabs.Length)]);
            zs.m_generatedZones.Add(ZoneSystem.GetZone(pos));
            zdo.Set(KeyHealth, (float)m_random.Next(1, 1000));
            zdo.Set(KeyName, "object " + zdo.m_uid.ID);
            zdo.Set(KeyCreated, ZNet.instance.GetTime().Ticks);
            zdo.Set(KeySeen, 1f);
            if (m_random.Next(3) == 0) zdo.Set(KeyColor, new Vector3(m_random.Next(256), m_random.Next(256), m_random.Next(256)));
            if (m_random.Next(3) == 0) zdo.Set(KeyTurn, new Quaternion(0f, 0.7071f, 0f, 0.7071f));
            if (m_random.Next(3) == 0) zdo.Set(KeyLevel, m_random.Next(1, 4));
            if (m_random.Next(4) == 0) zdo.Set(KeyInventory, Enumerable.Range(0, m_random.Next(1, 40)).Select(b => (byte)b).ToArray());
            if (m_random.Next(2) == 0) zdo.SetRotation(new Vector3(0f, m_random.Next(360), 0f));
            if (portal)
            {
                portals++;
                if (m_lastPortal != ZDOID.None) zdo.SetConnection(1, m_lastPortal);
                m_lastPortal = zdo.m_uid;
            }
        }
        if (n > 0 && zs.m_locationInstances.Count == 0)
        {
            zs.AddLocation("StartTemple", Vector3.zero);
            zs.LocationsGenerated = true;
            zs.m_globalKeys.Add("defeated_first");
        }
        return portals;
    }

    private ZDO[] Pick(int n) => ZDOMan.instance.m_objectsByID.Values.OrderBy(_ => m_random.Next()).Take(n).ToArray();

    public int Edit(int n)
    {
        var picked = Pick(n);
        foreach (var zdo in picked)
        {
            zdo.Set(KeyHealth, (float)m_random.Next(1, 1000));
            zdo.Set(KeyName, "edited " + zdo.m_uid.ID + new string('!', m_random.Next(0, 4)));
            zdo.SetRotation(new Vector3(m_random.Next(2) * 90f, m_random.Next(360), 0f));
        }
        return picked.Length;
    }

    public int Destroy(int n)
    {
        var picked = Pick(n);
        foreach (var zdo in picked) ZDOMan.instance.DestroyZDO(zdo);
        return picked.Length;
    }

    public void Explore(int n)
    {
        var map = Minimap.instance;
        for (int i = 0; i < n; i++)
        {
            map.m_explored[m_random.Next(map.m_explored.Length)] = true;
            if (i % 4 == 0) map.m_exploredOthers[m_random.Next(map.m_exploredOthers.Length)] = true;
        }
    }

    public void Pin(string name) => Minimap.instance.m_pins.Add(new Minimap.PinData
    {
        m_name = name,
        m_pos = Player.m_localPlayer.transform.position,
        m_ownerID = 42,
        m_author = "Example",
    });

    /// <summary>The save timer reaches the interval, and the next frame autosaves.</summary>
    public void Autosave()
    {
        Game.instance.m_saveTimer = Game.m_saveInterval;
        Frames(1);
    }

    /// <summary>The menu's Save button.</summary>
    public void Save() => ZNet.instance.Save(true, false, false);

    public void Character()
    {
        m_characterPending = true;
        m_characterBefore = LastWrite(Game.instance.m_playerProfile.GetPath());
        Game.instance.SavePlayerProfile(false);
    }

    /// <summary>Runs frames until done (or the application has quit); returns how many it took.</summary>
    private int FramesUntil(Func<bool> done)
    {
        int frames = 0;
        while (!done() && !Application.hasQuit && frames < MaxFrames)
        {
            Frame();
            frames++;
        }
        return frames;
    }

    /// <summary>Runs frames until no save is in flight; returns how many it took.</summary>
    public int Wait() => FramesUntil(() => !Saving);

    /// <summary>The menu's Logout: frames run until the game has left the world.</summary>
    public int Logout()
    {
        Game.instance.Logout();
        return FramesUntil(() => Game.instance == null);
    }

    /// <summary>The menu's Quit: frames run until the application has quit.</summary>
    public int Quit()
    {
        if (Menu.instance != null) Menu.instance.QuitGame();
        else Application.Quit();
        return FramesUntil(() => false);
    }

    public string Status()
    {
        if (!InWorld) return "At the start menu (no world loaded).";
        var zdoMan = ZDOMan.instance;
        string character = Game.instance.m_playerProfile.GetPath();
        return $"{zdoMan.m_objectsByID.Count} objects, {zdoMan.m_deadZDOs.Count} dead-object records, " +
               $"{zdoMan.m_dirtyChunks[0].Count(c => c.m_chunkSize == 0)} dirty chunk(s), " +
               $"{zdoMan.m_chunkSaveMapping.Chunks.Count} chunk file(s) saved, save state {zdoMan.m_currentSaveState}, " +
               $"{(Saving ? "a save is in flight" : "no save in flight")}, " +
               $"{SaveSystem.GetCharacterFiles().Length} character file(s){(File.Exists(character) ? "" : " (none for this character yet)")}, " +
               $"save interval {Game.m_saveInterval:0} s.";
    }
}
