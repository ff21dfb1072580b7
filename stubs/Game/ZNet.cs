/*
 * Stand-in for the game's network manager as a server: network time, the world save (SaveWorld on
 * the main thread, SaveWorldThread on the save thread), auto-backups, stopping, and loading the
 * world folder. Also the World it saves and the three small systems SaveWorld prepares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class World
{
    public string m_name;
    public long m_uid;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    public World(string name, long uid)
    {
        m_name = name;
        m_uid = uid;
    }

    /// <summary>The folder that holds the world's chunk files, mapping, zones and events.</summary>
    public string GetRootPath() => Path.Combine(Utils.persistantDataPath, "worlds", m_name);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World m_world;
    public static World World => m_world;
    public static bool m_loadError;
    /// <summary>Seconds between automatic backups of a save.</summary>
    public static double m_autoBackupInterval = 1200;
    private static readonly Dictionary<string, DateTime> s_lastBackup = new Dictionary<string, DateTime>();

    public Thread m_saveThread;
    public float m_saveThreadStartTime;
    public bool m_haveStoped;
    public bool m_publicReferencePosition;
    /// <summary>False stands for a client connected to someone else's server.</summary>
    public bool m_isServer = true;
    /// <summary>Network time; advanced every frame by the frame's delta.</summary>
    public DateTime m_netTime = new DateTime(2000, 1, 1);

    public bool HaveStopped => m_haveStoped;

    private void Awake()
    {
        instance = this;
        new ZDOMan(new System.Random().Next(1, int.MaxValue));
    }

    private void Update()
    {
        m_netTime = m_netTime.AddSeconds(Time.deltaTime);
        ZDOMan.instance?.UpdateSaveState();
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
    }

    public bool IsServer() => m_isServer;
    public string GetWorldName() => m_world?.m_name;
    public long GetWorldUID() => m_world?.m_uid ?? 0;
    public DateTime GetTime() => m_netTime;
    public bool IsReferencePositionPublic() => m_publicReferencePosition;

    /// <summary>False when the data folder's disk has less than 10 MB free.</summary>
    public bool EnoughDiskSpaceAvailable(out bool exitGamePopupShown, bool exitGamePrompt = false, Action<bool> onDecide = null)
    {
        var drive = new DriveInfo(Path.GetFullPath(Utils.persistantDataPath));
        bool enough = drive.AvailableFreeSpace >= 10L * 1024 * 1024;
        exitGamePopupShown = !enough && exitGamePrompt;
        // No popup is shown here and onDecide gets true at once, while the game shows a prompt and
        // passes on the player's answer.
        if (exitGamePopupShown) onDecide?.Invoke(true);
        return enough;
    }

    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        // The other two arguments are ignored here, and nothing checks m_loadError or DungeonDB's
        // SkipSaving before the world is saved, unlike the game's Save, which skips the world save
        // in those cases.
        if (IsServer()) SaveWorld(sync);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        if (m_saveThread != null && m_saveThread.IsAlive)
        {
            m_saveThread.Join();
            m_saveThread = null;
        }
        ZDOMan.instance.PrepareSave();
        ZoneSystem.instance.PrepareSave();
        RandEventSystem.instance.PrepareSave();
        PersistentEventSystem.instance.PrepareSave();
        m_saveThreadStartTime = Time.realtimeSinceStartup;
        // Unity logs an exception that ends a thread, and the game goes on.
        m_saveThread = new Thread(() =>
        {
            try { SaveWorldThread(); }
            catch (Exception e) { Console.WriteLine($"[Error  :Unity] {e.GetType().Name}: {e.Message}"); }
        }) { Name = "SaveWorld" };
        m_saveThread.Start();
        if (sync)
        {
            m_saveThread.Join();
            m_saveThread = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorldThread()
    {
        DateTime now = DateTime.Now;
        string root = m_world.GetRootPath();
        Directory.CreateDirectory(root);
        // Here the world goes into a folder of chunk files plus zones.dat and events.dat, while
        // the game writes the whole world into one .db file.
        if (ZDOMan.instance.SaveChunks(root + "/", m_world.m_fileSource))
        {
            using (var writer = new BinaryWriter(File.Create(Path.Combine(root, "zones.dat")))) ZoneSystem.instance.Save(writer);
            using (var writer = new BinaryWriter(File.Create(Path.Combine(root, "events.dat"))))
            {
                RandEventSystem.instance.Save(writer);
                PersistentEventSystem.instance.Save(writer);
            }
            ConsiderAutoBackup(m_world.m_name, SaveDataType.World, now);
        }
        else Console.WriteLine("[Error  :Game] World save failed: a chunk file could not be written.");
        ZDOMan.instance.m_endSave = new object();
    }

    /// <summary>Copies the save aside when its last backup is older than the backup interval.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ConsiderAutoBackup(string saveName, SaveDataType dataType, DateTime now)
    {
        string key = dataType + "/" + saveName;
        lock (s_lastBackup)
        {
            if (s_lastBackup.TryGetValue(key, out var last) && (now - last).TotalSeconds < m_autoBackupInterval) return false;
            s_lastBackup[key] = now;
        }
        string backups = Path.Combine(Utils.persistantDataPath, "backups", $"{saveName}_{dataType}_{now.ToString(SaveSystem.s_defaultDateFormat)}");
        if (dataType == SaveDataType.Character)
        {
            string file = SaveSystem.GetCharacterFolderPath(FileHelpers.FileSource.Local) + saveName + ".fch";
            if (!File.Exists(file)) return false;
            Directory.CreateDirectory(backups);
            File.Copy(file, Path.Combine(backups, saveName + ".fch"), true);
            return true;
        }
        Directory.CreateDirectory(backups);
        foreach (var file in Directory.GetFiles(m_world.GetRootPath())) File.Copy(file, Path.Combine(backups, Path.GetFileName(file)), true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopAll()
    {
        if (m_haveStoped) return;
        m_haveStoped = true;
        if (m_saveThread != null)
        {
            m_saveThread.Join();
            m_saveThread = null;
        }
        ZDOMan.instance.ShutDown();
    }

    /// <summary>Loads the world folder when it has been saved before; a new world starts empty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool LoadWorld()
    {
        string root = m_world.GetRootPath();
        if (!File.Exists(Path.Combine(root, ChunkSaveMapping.MappingFile))) return true;
        try
        {
            if (!ZDOMan.instance.Load(root + "/")) throw new InvalidDataException("a chunk file has another world version");
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(root, "zones.dat")))) ZoneSystem.instance.Load(reader);
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(root, "events.dat"))))
            {
                RandEventSystem.instance.Load(reader);
                PersistentEventSystem.instance.Load(reader);
            }
            return true;
        }
        catch (Exception e)
        {
            m_loadError = true;
            Console.WriteLine($"[Error  :Game] Could not load world '{m_world.m_name}': {e.Message}");
            return false;
        }
    }
}

/// <summary>Random events: the time until the next one is part of the save.</summary>
public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public float m_eventTimer;
    private float m_savedEventTimer;

    private void Awake() => instance = this;
    private void Update() => m_eventTimer += Time.deltaTime;
    public void PrepareSave() => m_savedEventTimer = m_eventTimer;
    public void Save(BinaryWriter writer) => writer.Write(m_savedEventTimer);
    public void Load(BinaryReader reader) => m_eventTimer = reader.ReadSingle();
}

/// <summary>Events that last across sessions, saved by name.</summary>
public class PersistentEventSystem : MonoBehaviour
{
    public static PersistentEventSystem instance;
    public List<string> m_events = new List<string>();
    private List<string> m_savedEvents = new List<string>();

    private void Awake() => instance = this;
    public void PrepareSave() => m_savedEvents = new List<string>(m_events);

    public void Save(BinaryWriter writer)
    {
        writer.Write(m_savedEvents.Count);
        foreach (var e in m_savedEvents) writer.Write(e);
    }

    public void Load(BinaryReader reader)
    {
        m_events.Clear();
        for (int n = reader.ReadInt32(); n > 0; n--) m_events.Add(reader.ReadString());
    }
}

public class DungeonDB : MonoBehaviour
{
    public static DungeonDB instance;
    public bool m_skipSaving;

    private void Awake() => instance = this;
    public bool SkipSaving() => m_skipSaving;
}
