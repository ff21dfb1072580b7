/*
 * Stand-in for the game's character profile and its .fch file: the fields saved, the vanilla
 * synchronous SavePlayerToDisk (package, SHA512, .new then ReplaceOldFile), and the loader that
 * reads it back. Also PlayerStatType and Achievements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using UnityEngine;

/// <summary>Casts from 0..204 stand for the rest.</summary>
public enum PlayerStatType
{
    Deaths = 0,
    Jumps = 1,
}

public static class Achievements
{
    /// <summary>The world's difficulty key ("difficulty N"), 0..9.</summary>
    public static int GetCurrentAchievementDifficultyIndex()
    {
        var zs = ZoneSystem.instance;
        if (zs == null || !zs.GetGlobalKey(GlobalKeys.Difficulty, out string value) || !int.TryParse(value, out int index)) return 0;
        return Math.Clamp(index, 0, 9);
    }
}

public class PlayerProfile
{
    public class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
        public Dictionary<string, float> m_knownWorlds = new Dictionary<string, float>();
        public Dictionary<string, float> m_knownWorldKeys = new Dictionary<string, float>();
        public Dictionary<string, float> m_knownCommands = new Dictionary<string, float>();
        public Dictionary<string, float>[] m_enemyStats = new Dictionary<string, float>[5];
        public Dictionary<string, float> m_itemPickupStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_pickableStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_foodEatenStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_piecesPlacedStats = new Dictionary<string, float>();

        public PlayerStats()
        {
            for (int i = 0; i < 205; i++) m_stats[(PlayerStatType)i] = 0f;
            for (int i = 0; i < m_enemyStats.Length; i++) m_enemyStats[i] = new Dictionary<string, float>();
        }
    }

    public class WorldPlayerData
    {
        public bool m_haveCustomSpawnPoint;
        public Vector3 m_spawnPoint;
        public bool m_haveLogoutPoint;
        public Vector3 m_logoutPoint;
        public bool m_haveDeathPoint;
        public Vector3 m_deathPoint;
        public Vector3 m_homePoint;
        public byte[] m_mapData;
    }

    public static Action SavingStarted;
    public static Action SavingFinished;

    public string m_filename;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public bool m_createBackupBeforeSaving;
    public PlayerStats[] m_playerStats = Enumerable.Range(0, 10).Select(_ => new PlayerStats()).ToArray();
    public bool m_firstSpawn = true;
    public Dictionary<long, WorldPlayerData> m_worldData = new Dictionary<long, WorldPlayerData>();
    public string m_playerName = "";
    public long m_playerID;
    public string m_startSeed = "";
    public DateTime m_lastSaveLoad = DateTime.Now;
    public bool m_usedCheats;
    public DateTime m_dateCreated = DateTime.Now;
    public byte[] m_playerData;

    public PlayerProfile(string filename) => m_filename = filename;

    private WorldPlayerData GetWorldData(long worldUid)
    {
        if (!m_worldData.TryGetValue(worldUid, out var data)) m_worldData[worldUid] = data = new WorldPlayerData();
        return data;
    }

    public void SavePlayerData(Player player)
    {
        // Only the position and health are packed here, while the game has the player write its
        // whole saved record into this package.
        var pkg = new ZPackage();
        pkg.Write(player.transform.position);
        pkg.Write(player.m_health);
        m_playerData = pkg.GetArray();
    }

    public void SaveLogoutPoint()
    {
        if (!Player.m_localPlayer || !ZNet.instance) return;
        var data = GetWorldData(ZNet.instance.GetWorldUID());
        data.m_haveLogoutPoint = true;
        data.m_logoutPoint = Player.m_localPlayer.transform.position;
    }

    /// <summary>The current world's map.</summary>
    public void SetMapData(byte[] data) => GetWorldData(ZNet.instance.GetWorldUID()).m_mapData = data;

    public string GetPath() => SaveSystem.GetCharacterFolderPath(m_fileSource) + m_filename + ".fch";

    public bool Save() => m_filename != null && SavePlayerToDisk();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SavePlayerToDisk()
    {
        SavingStarted?.Invoke();
        DateTime now = DateTime.Now;
        bool forceLocal = false;
        SaveSystem.PreSaveCloudChecksAndOperations(m_filename, SaveDataType.Character, ref m_fileSource, ref m_createBackupBeforeSaving, ref forceLocal, 1, null);
        string folder = SaveSystem.GetCharacterFolderPath(m_fileSource);
        string saveFile = folder + m_filename + ".fch";
        Directory.CreateDirectory(folder);

        var zpkg = new ZPackage();
        zpkg.Write(47);
        zpkg.Write(205);
        zpkg.Write(10);
        for (int i = 0; i < 10; i++)
        {
            var stats = m_playerStats[i];
            for (int j = 0; j < 205; j++) zpkg.Write(stats.m_stats[(PlayerStatType)j]);
            WriteMap(zpkg, stats.m_knownWorlds);
            WriteMap(zpkg, stats.m_knownWorldKeys);
            WriteMap(zpkg, stats.m_knownCommands);
            zpkg.Write(stats.m_enemyStats.Length);
            foreach (var map in stats.m_enemyStats) WriteMap(zpkg, map);
            WriteMap(zpkg, stats.m_itemPickupStats);
            WriteMap(zpkg, stats.m_itemCraftStats);
            WriteMap(zpkg, stats.m_pickableStats);
            WriteMap(zpkg, stats.m_foodEatenStats);
            WriteMap(zpkg, stats.m_piecesPlacedStats);
        }
        zpkg.Write(m_firstSpawn);
        zpkg.Write(m_worldData.Count);
        foreach (var pair in m_worldData)
        {
            zpkg.Write(pair.Key);
            zpkg.Write(pair.Value.m_haveCustomSpawnPoint);
            zpkg.Write(pair.Value.m_spawnPoint);
            zpkg.Write(pair.Value.m_haveLogoutPoint);
            zpkg.Write(pair.Value.m_logoutPoint);
            zpkg.Write(pair.Value.m_haveDeathPoint);
            zpkg.Write(pair.Value.m_deathPoint);
            zpkg.Write(pair.Value.m_homePoint);
            zpkg.Write(pair.Value.m_mapData != null);
            if (pair.Value.m_mapData != null) zpkg.Write(pair.Value.m_mapData);
        }
        zpkg.Write(m_playerName);
        zpkg.Write(m_playerID);
        zpkg.Write(m_startSeed);
        int playedSeconds = (int)(DateTime.Now - m_lastSaveLoad).TotalSeconds;
        m_lastSaveLoad = DateTime.Now;
        zpkg.Write(m_usedCheats);
        zpkg.Write(new DateTimeOffset(m_dateCreated).ToUnixTimeSeconds());
        if (ZNet.instance && ZoneSystem.instance && ZNet.World != null)
        {
            int difficulty = Achievements.GetCurrentAchievementDifficultyIndex();
            string worldName = ZNet.instance.GetWorldName();
            Utils.IncrementOrSet(m_playerStats[0].m_knownWorlds, worldName, playedSeconds);
            Utils.IncrementOrSet(m_playerStats[difficulty].m_knownWorlds, worldName, playedSeconds);
            for (int i = 0; i < 56; i++)
            {
                string name = ((GlobalKeys)i).ToString().ToLower();
                string key = ZoneSystem.instance.GetGlobalKey((GlobalKeys)i, out string value) ? name + " " + value : name + " default";
                Utils.IncrementOrSet(m_playerStats[0].m_knownWorldKeys, key, playedSeconds);
                Utils.IncrementOrSet(m_playerStats[difficulty].m_knownWorldKeys, key, playedSeconds);
            }
        }
        zpkg.Write(m_playerData != null);
        if (m_playerData != null) zpkg.Write(m_playerData);

        byte[] array = zpkg.GetArray();
        byte[] hash = SHA512.HashData(array);
        var writer = new FileWriter(saveFile + ".new", Splatform.CloudStorageFileGrouping.Separate, FileHelpers.FileHelperType.HighPriority, m_fileSource);
        writer.m_binary.Write(array.Length);
        writer.m_binary.Write(array);
        writer.m_binary.Write(hash.Length);
        writer.m_binary.Write(hash);
        writer.Finish();
        FileHelpers.ReplaceOldFile(saveFile, saveFile + ".new", saveFile + ".old", Splatform.CloudStorageFileGrouping.Separate, m_fileSource);
        SaveSystem.InvalidateCache(SaveDataType.Character);
        ZNet.ConsiderAutoBackup(m_filename, SaveDataType.Character, now);
        SavingFinished?.Invoke();
        return true;
    }

    private static void WriteMap(ZPackage pkg, Dictionary<string, float> map)
    {
        pkg.Write(map.Count);
        foreach (var pair in map)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    /// <summary>Host: reads the .fch back; false when it is missing or its hash does not match.</summary>
    public bool Load()
    {
        if (!File.Exists(GetPath())) return false;
        byte[] data, hash;
        using (var reader = new BinaryReader(File.OpenRead(GetPath())))
        {
            data = reader.ReadBytes(reader.ReadInt32());
            hash = reader.ReadBytes(reader.ReadInt32());
        }
        if (!SHA512.HashData(data).SequenceEqual(hash)) return false;
        var pkg = new ZPackage(data);
        // The file version is read and dropped here, so a file of any version loads, while the
        // game's loader refuses a profile whose version it does not support.
        pkg.ReadInt();
        int statCount = pkg.ReadInt();
        int slots = pkg.ReadInt();
        for (int i = 0; i < slots; i++)
        {
            var stats = m_playerStats[i];
            for (int j = 0; j < statCount; j++) stats.m_stats[(PlayerStatType)j] = pkg.ReadSingle();
            ReadMap(pkg, stats.m_knownWorlds);
            ReadMap(pkg, stats.m_knownWorldKeys);
            ReadMap(pkg, stats.m_knownCommands);
            int enemies = pkg.ReadInt();
            for (int j = 0; j < enemies; j++) ReadMap(pkg, stats.m_enemyStats[j]);
            ReadMap(pkg, stats.m_itemPickupStats);
            ReadMap(pkg, stats.m_itemCraftStats);
            ReadMap(pkg, stats.m_pickableStats);
            ReadMap(pkg, stats.m_foodEatenStats);
            ReadMap(pkg, stats.m_piecesPlacedStats);
        }
        m_firstSpawn = pkg.ReadBool();
        m_worldData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var world = new WorldPlayerData();
            m_worldData[pkg.ReadLong()] = world;
            world.m_haveCustomSpawnPoint = pkg.ReadBool();
            world.m_spawnPoint = pkg.ReadVector3();
            world.m_haveLogoutPoint = pkg.ReadBool();
            world.m_logoutPoint = pkg.ReadVector3();
            world.m_haveDeathPoint = pkg.ReadBool();
            world.m_deathPoint = pkg.ReadVector3();
            world.m_homePoint = pkg.ReadVector3();
            if (pkg.ReadBool()) world.m_mapData = pkg.ReadByteArray();
        }
        m_playerName = pkg.ReadString();
        m_playerID = pkg.ReadLong();
        m_startSeed = pkg.ReadString();
        m_usedCheats = pkg.ReadBool();
        m_dateCreated = DateTimeOffset.FromUnixTimeSeconds(pkg.ReadLong()).LocalDateTime;
        m_playerData = pkg.ReadBool() ? pkg.ReadByteArray() : null;
        m_lastSaveLoad = DateTime.Now;
        return true;
    }

    private static void ReadMap(ZPackage pkg, Dictionary<string, float> map)
    {
        map.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) map[pkg.ReadString()] = pkg.ReadSingle();
    }
}
