/*
 * Stand-in for the game's zone system: the sector and chunk geometry of the world save, generated
 * zones, placed locations and global keys, and the zone data's vanilla PrepareSave / Save / load.
 * Also the game's Version constant, Vector2s, the GlobalKeys enum and GetStableHashCode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds the save-side zone data: generated zones, global keys and placed locations. PrepareSave
/// copies the three collections into temporary clones, and Save then writes them into one
/// compressed package behind an int length. Save also drops every key whose parsed type is below 41
/// and nulls the clones afterwards, so each Save needs its own PrepareSave first. Load reads the
/// fields back in the same order and resolves each stored hash against m_locations, silently
/// skipping any instance whose prefab is unknown. The sector and chunk helpers shift zone
/// coordinates by 256 into a 512-wide grid, so zone (0,0) becomes sector 256*512+256, which lies in
/// chunk (32,32) of 8x8 zones.
/// </summary>
public static class Version
{
    public const int c_WorldVersion = 42;
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
}

/// <summary>World keys; the ones below 41 are world options, kept out of the zone data. A name
/// that is not listed is a progress key.</summary>
public enum GlobalKeys
{
    PlayerDamage = 0,
    Difficulty = 12,
    DeathPenalty = 20,
    WorldProgress = 41,
}

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the UTF-16 code units: the same on every run and machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public struct SectorIndex
    {
        public uint Sector;
    }

    public struct ChunkIndex : IEquatable<ChunkIndex>
    {
        /// <summary>(y &lt;&lt; 8) | x in level-0 cells of 8 x 8 zones.</summary>
        public uint Chunk;
        public byte m_chunkSize;

        public bool Equals(ChunkIndex other) => Chunk == other.Chunk && m_chunkSize == other.m_chunkSize;
        public override bool Equals(object obj) => obj is ChunkIndex other && Equals(other);
        public override int GetHashCode() => (int)(Chunk * 4 + m_chunkSize);
        public static bool operator ==(ChunkIndex a, ChunkIndex b) => a.Equals(b);
        public static bool operator !=(ChunkIndex a, ChunkIndex b) => !a.Equals(b);
    }

    /// <summary>The chunk of the portal objects; no grid chunk has it.</summary>
    public static readonly ChunkIndex ChunkPortal = new ChunkIndex { Chunk = uint.MaxValue, m_chunkSize = byte.MaxValue };

    public static SectorIndex IndicesToIndex(uint ix, uint iy) => new SectorIndex { Sector = iy * 512 + ix };

    public static SectorIndex SectorToIndex(int zx, int zy) => IndicesToIndex((uint)(zx + 256), (uint)(zy + 256));

    public static ChunkIndex ChunkIndexFromXY(uint x, uint y, byte size)
    {
        uint mask = ~((1u << size) - 1);
        return new ChunkIndex { Chunk = ((y & mask) << 8) | (x & mask), m_chunkSize = size };
    }

    public static ChunkIndex ChunkIndexFromIndexAndSize(ChunkIndex chunk, byte size) =>
        ChunkIndexFromXY(chunk.Chunk & 0xFF, chunk.Chunk >> 8, size);

    public static ChunkIndex GetZonesChunk(SectorIndex sector) => ChunkIndexFromXY(sector.Sector % 512 / 8, sector.Sector / 512 / 8, 0);

    /// <summary>The chunk's first zone.</summary>
    public static (int, int) GetZoneFromChunk(ChunkIndex chunk) =>
        ((int)(chunk.Chunk & 0xFF) * 8 - 256, (int)(chunk.Chunk >> 8) * 8 - 256);

    public class ZoneLocation
    {
        public string m_prefabName;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    /// <summary>The location prefabs this world knows, by which saved hashes are read back.</summary>
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public List<Vector2s> m_tempGeneratedZonesSaveClone;
    public HashSet<string> m_tempGlobalKeysSaveClone;
    public List<LocationInstance> m_tempLocationsSaveClone;
    public int m_locationVersion = 1;
    public bool LocationsGenerated;
    public bool m_skipSaving;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool SkipSaving() => m_skipSaving;

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s((int)Math.Floor((point.x + 32f) / 64f), (int)Math.Floor((point.z + 32f) / 64f));

    /// <summary>Host: a location placed in its zone.</summary>
    public void AddLocation(string prefabName, Vector3 position)
    {
        var location = m_locations.Find(l => l.m_prefabName == prefabName);
        if (location == null) m_locations.Add(location = new ZoneLocation { m_prefabName = prefabName });
        m_locationInstances[GetZone(position)] = new LocationInstance { m_location = location, m_position = position, m_placed = true };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareSave()
    {
        m_tempGeneratedZonesSaveClone = new List<Vector2s>(m_generatedZones);
        m_tempGlobalKeysSaveClone = new HashSet<string>(m_globalKeys);
        m_tempLocationsSaveClone = new List<LocationInstance>(m_locationInstances.Values);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(BinaryWriter binaryWriter)
    {
        var pkg = new ZPackage();
        pkg.Write(m_tempGeneratedZonesSaveClone.Count);
        foreach (var zone in m_tempGeneratedZonesSaveClone) pkg.Write(zone);
        pkg.Write(m_locationVersion);
        var keys = new List<string>();
        foreach (var key in m_tempGlobalKeysSaveClone)
        {
            GetKeyValue(key, out _, out GlobalKeys type);
            if ((int)type >= 41) keys.Add(key);
        }
        pkg.Write(keys.Count);
        foreach (var key in keys) pkg.Write(key);
        pkg.Write(LocationsGenerated);
        pkg.Write(m_tempLocationsSaveClone.Count);
        foreach (var location in m_tempLocationsSaveClone)
        {
            pkg.Write(location.m_location.m_prefabName.GetStableHashCode());
            pkg.Write(location.m_position.x);
            pkg.Write(location.m_position.y);
            pkg.Write(location.m_position.z);
            pkg.Write(location.m_placed);
        }
        var compressed = pkg.GetCompressed();
        binaryWriter.Write(compressed.Length);
        binaryWriter.Write(compressed);
        m_tempGeneratedZonesSaveClone = null;
        m_tempGlobalKeysSaveClone = null;
        m_tempLocationsSaveClone = null;
    }

    /// <summary>Reads what Save wrote.</summary>
    public void Load(BinaryReader reader)
    {
        var pkg = ZPackage.FromCompressed(reader.ReadBytes(reader.ReadInt32()));
        m_generatedZones.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_generatedZones.Add(pkg.ReadVector2s());
        m_locationVersion = pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; n--) m_globalKeys.Add(pkg.ReadString());
        LocationsGenerated = pkg.ReadBool();
        m_locationInstances.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            int hash = pkg.ReadInt();
            var position = pkg.ReadVector3();
            bool placed = pkg.ReadBool();
            var location = m_locations.Find(l => l.m_prefabName.GetStableHashCode() == hash);
            if (location != null) m_locationInstances[GetZone(position)] = new LocationInstance { m_location = location, m_position = position, m_placed = placed };
        }
    }

    /// <summary>A key is "name value"; its type is the GlobalKeys its name parses to.</summary>
    public static bool GetKeyValue(string key, out string value, out GlobalKeys type)
    {
        int space = key.IndexOf(' ');
        string name = space < 0 ? key : key.Substring(0, space);
        value = space < 0 ? "" : key.Substring(space + 1);
        if (!Enum.TryParse(name, true, out type) || int.TryParse(name, out _)) type = GlobalKeys.WorldProgress;
        return space >= 0;
    }

    public bool GetGlobalKey(GlobalKeys key, out string value)
    {
        foreach (var k in m_globalKeys)
        {
            GetKeyValue(k, out value, out var type);
            if (type == key) return true;
        }
        value = null;
        return false;
    }
}
