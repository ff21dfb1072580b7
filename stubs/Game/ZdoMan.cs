/*
 * Stand-in for the game's object manager and its world save: objects by id, by sector and (portals)
 * by prefab, the dead-object table, dirty-chunk tracking across the two save states, the vanilla
 * PrepareSave / SaveChunks pair, the chunk save mapping, and the loader that reads it all back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using static ZoneSystem;

public class ZDOMan
{
    public static ZDOMan instance;

    public enum SaveState
    {
        None,
        Next,
    }

    public class SaveData
    {
        public List<Tuple<ChunkIndex, List<ZDO>>> m_objectsByChunk;
        public int m_numFiles;
        public int m_dirtyFiles;

        public SaveData() => m_objectsByChunk = new List<Tuple<ChunkIndex, List<ZDO>>>();
    }

    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public List<ZDO>[] m_objectsBySector = new List<ZDO>[512 * 512];
    public Dictionary<int, List<ZDO>> m_portalObjects = new Dictionary<int, List<ZDO>>();
    public Dictionary<ZDOID, long> m_deadZDOs = new Dictionary<ZDOID, long>();

    public SaveState m_currentSaveState = SaveState.None;
    public HashSet<ChunkIndex>[] m_dirtyChunks = { new HashSet<ChunkIndex>(), new HashSet<ChunkIndex>() };
    public bool[] m_dirtyPortalObjects = new bool[2];
    /// <summary>Set by the save thread when it has finished; UpdateSaveState then ends the save.</summary>
    public volatile object m_endSave;
    public ChunkSaveMapping m_chunkSaveMapping = new ChunkSaveMapping();
    public ChunkSaveMapping m_chunkSaveMappingCurrent;
    public SaveData m_saveData;

    private readonly int m_sessionID;
    private uint m_nextUid = 1;

    public ZDOMan(int sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    private static bool IsPortal(int prefab) => Game.instance != null && Game.instance.PortalPrefabHash.Contains(prefab);

    /// <summary>Host: a new object of this session.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefab, bool persistent = true)
    {
        var zdo = new ZDO
        {
            m_uid = new ZDOID(m_sessionID, m_nextUid++),
            m_position = position,
            m_prefab = prefab,
            m_dataFlags = (byte)(persistent ? 1 << 2 : 0),
        };
        Register(zdo);
        zdo.IncreaseDataRevision();
        return zdo;
    }

    /// <summary>Host: destroys an object as the network's destroy message would.</summary>
    public void DestroyZDO(ZDO zdo) => HandleDestroyedZDO(zdo.m_uid);

    private void Register(ZDO zdo)
    {
        m_objectsByID[zdo.m_uid] = zdo;
        if (IsPortal(zdo.m_prefab))
        {
            if (!m_portalObjects.TryGetValue(zdo.m_prefab, out var list)) m_portalObjects[zdo.m_prefab] = list = new List<ZDO>();
            list.Add(zdo);
        }
        else AddToSector(zdo, zdo.GetSectorIndex());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToSector(ZDO zdo, SectorIndex sector)
    {
        var list = m_objectsBySector[sector.Sector] ??= new List<ZDO>();
        list.Add(zdo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid)
    {
        var zdo = GetZDO(uid);
        if (zdo == null) return;
        m_objectsByID.Remove(uid);
        if (!(m_portalObjects.TryGetValue(zdo.m_prefab, out var portals) && portals.Remove(zdo)))
            m_objectsBySector[zdo.GetSectorIndex().Sector]?.Remove(zdo);
        ZDOExtraData.Release(uid);
        m_deadZDOs[uid] = ZNet.instance.GetTime().Ticks;
        MarkDirty(zdo);
    }

    /// <summary>Dirties the object's level-0 chunk and the size 1-3 chunks that cover it (a save
    /// may hold the object in any of them), or the portal flag, in the current state's set.</summary>
    public void MarkDirty(ZDO zdo)
    {
        int state = (int)m_currentSaveState;
        if (IsPortal(zdo.m_prefab))
        {
            m_dirtyPortalObjects[state] = true;
            return;
        }
        var chunk = GetZonesChunk(zdo.GetSectorIndex());
        for (byte size = 0; size <= 3; size++) m_dirtyChunks[state].Add(ChunkIndexFromIndexAndSize(chunk, size));
    }

    /// <summary>Called every frame: once the save thread has finished, what changed meanwhile
    /// becomes the next save's dirty set.</summary>
    public void UpdateSaveState()
    {
        if (m_endSave == null) return;
        var saved = m_dirtyChunks[(int)SaveState.None];
        m_dirtyChunks[(int)SaveState.None] = m_dirtyChunks[(int)SaveState.Next];
        saved.Clear();
        m_dirtyChunks[(int)SaveState.Next] = saved;
        m_dirtyPortalObjects[(int)SaveState.None] = m_dirtyPortalObjects[(int)SaveState.Next];
        m_dirtyPortalObjects[(int)SaveState.Next] = false;
        if (m_chunkSaveMappingCurrent != null) m_chunkSaveMapping = m_chunkSaveMappingCurrent;
        m_chunkSaveMappingCurrent = null;
        ZDOExtraData.ClearSave();
        m_saveData = null;
        m_currentSaveState = SaveState.None;
        m_endSave = null;
    }

    /// <summary>Picks the chunks to write and takes save clones of their objects.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareSave()
    {
        ZDOExtraData.RegenerateConnectionHashData();
        var chosen = new List<ChunkIndex>();
        var seen = new HashSet<ChunkIndex>();
        foreach (var chunk in m_dirtyChunks[(int)SaveState.None])
        {
            if (chunk.m_chunkSize == 0) Choose(chunk, chosen, seen);
        }
        for (uint y = 0; y < 64; y++)
        {
            for (uint x = 0; x < 64; x++)
            {
                var chunk = ChunkIndexFromXY(x, y, 0);
                if (Covering(chunk) == null && CountIn(chunk) > 0) Choose(chunk, chosen, seen);
            }
        }

        var data = new SaveData();
        foreach (var chunk in chosen)
        {
            var clones = new List<ZDO>();
            ForEachSector(chunk, list =>
            {
                foreach (var zdo in list) if (zdo.Persistent && !IsPortal(zdo.m_prefab)) clones.Add(zdo.CloneForSave());
            });
            data.m_objectsByChunk.Add(Tuple.Create(chunk, clones));
        }
        if (m_dirtyPortalObjects[(int)SaveState.None])
        {
            var clones = new List<ZDO>();
            foreach (var list in m_portalObjects.Values) foreach (var zdo in list) clones.Add(zdo.CloneForSave());
            data.m_objectsByChunk.Add(Tuple.Create(ChunkPortal, clones));
        }
        data.m_numFiles = m_chunkSaveMapping.Chunks.Count + 4;
        data.m_dirtyFiles = data.m_objectsByChunk.Count + 4;
        ZDOExtraData.PrepareSave();
        m_saveData = data;
        m_currentSaveState = SaveState.Next;
    }

    private void Choose(ChunkIndex chunk, List<ChunkIndex> chosen, HashSet<ChunkIndex> seen)
    {
        var target = Covering(chunk) ?? chunk;
        if (seen.Add(target)) chosen.Add(target);
    }

    /// <summary>The mapping's chunk that holds this level-0 chunk, smallest size first.</summary>
    private ChunkIndex? Covering(ChunkIndex chunk)
    {
        for (byte size = 0; size <= 3; size++)
        {
            var candidate = ChunkIndexFromIndexAndSize(chunk, size);
            if (m_chunkSaveMapping.Chunks.ContainsKey(candidate)) return candidate;
        }
        return null;
    }

    private int CountIn(ChunkIndex chunk)
    {
        int count = 0;
        ForEachSector(chunk, list => count += list.Count);
        return count;
    }

    private void ForEachSector(ChunkIndex chunk, Action<List<ZDO>> visit)
    {
        var (x0, y0) = GetZoneFromChunk(chunk);
        int span = 8 << chunk.m_chunkSize;
        for (int zy = y0; zy < y0 + span; zy++)
        {
            for (int zx = x0; zx < x0 + span; zx++)
            {
                var list = m_objectsBySector[SectorToIndex(zx, zy).Sector];
                if (list != null && list.Count > 0) visit(list);
            }
        }
    }

    /// <summary>Save thread: one file per prepared chunk, then the mapping.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SaveChunks(string path, FileHelpers.FileSource fileSource)
    {
        var mapping = m_chunkSaveMapping.Clone();
        m_chunkSaveMappingCurrent = mapping;
        foreach (var entry in m_saveData.m_objectsByChunk)
        {
            mapping.CreateOrUpdate(entry.Item1);
            var save = SaveFileHelper.CreateZPackageForWriting(path + mapping.GetChunkFilename(entry.Item1), fileSource);
            save.Pkg.Write((short)Version.c_WorldVersion);
            save.Pkg.Write(entry.Item2.Count);
            foreach (var zdo in entry.Item2) zdo.Save(save.Pkg);
            mapping.Get(entry.Item1).m_numZDOs = entry.Item2.Count;
            if (!save.Finish()) return false;
        }
        return mapping.Save(path, fileSource);
    }

    /// <summary>Reads the mapping and every chunk file of a world folder.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Load(string path)
    {
        var mapping = ChunkSaveMapping.Load(path);
        if (mapping == null) return false;
        m_chunkSaveMapping = mapping;
        m_deadZDOs.Clear();
        bool ok = LoadChunks(path);
        // A loaded world starts clean: nothing in it needs saving yet.
        foreach (var set in m_dirtyChunks) set.Clear();
        m_dirtyPortalObjects[0] = m_dirtyPortalObjects[1] = false;
        return ok;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool LoadChunks(string path)
    {
        foreach (var info in m_chunkSaveMapping.Chunks.Values)
        {
            var pkg = new ZPackage(File.ReadAllBytes(path + info.m_filename));
            if (pkg.ReadShort() != Version.c_WorldVersion) return false;
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                var zdo = new ZDO();
                zdo.Deserialize(pkg);
                Register(zdo);
            }
        }
        return true;
    }

    /// <summary>Empties the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShutDown()
    {
        m_objectsByID.Clear();
        Array.Clear(m_objectsBySector, 0, m_objectsBySector.Length);
        m_portalObjects.Clear();
        m_deadZDOs.Clear();
        foreach (var set in m_dirtyChunks) set.Clear();
        m_dirtyPortalObjects[0] = m_dirtyPortalObjects[1] = false;
        m_chunkSaveMapping = new ChunkSaveMapping();
        m_chunkSaveMappingCurrent = null;
        m_saveData = null;
        m_currentSaveState = SaveState.None;
        ZDOExtraData.Reset();
    }
}

/// <summary>Which chunk files a world has, and how many objects each holds.</summary>
public class ChunkSaveMapping
{
    public const string MappingFile = "chunks.map";

    public class ChunkInfo
    {
        public int m_numZDOs;
        public string m_filename;
    }

    public Dictionary<ChunkIndex, ChunkInfo> Chunks = new Dictionary<ChunkIndex, ChunkInfo>();

    public ChunkSaveMapping Clone()
    {
        var copy = new ChunkSaveMapping();
        foreach (var kv in Chunks) copy.Chunks[kv.Key] = new ChunkInfo { m_numZDOs = kv.Value.m_numZDOs, m_filename = kv.Value.m_filename };
        return copy;
    }

    /// <summary>A new chunk replaces the mapped chunks of other sizes it overlaps, so each
    /// object is loaded from one file.</summary>
    public void CreateOrUpdate(ChunkIndex chunk)
    {
        if (Chunks.ContainsKey(chunk)) return;
        if (chunk != ChunkPortal)
        {
            foreach (var other in new List<ChunkIndex>(Chunks.Keys))
            {
                if (other != ChunkPortal && Overlaps(other, chunk)) Chunks.Remove(other);
            }
        }
        Chunks[chunk] = new ChunkInfo
        {
            m_filename = chunk == ChunkPortal
                ? "portals.chunk"
                : $"chunk_{chunk.m_chunkSize}_{chunk.Chunk & 0xFF}_{chunk.Chunk >> 8}.chunk",
        };
    }

    private static bool Overlaps(ChunkIndex a, ChunkIndex b)
    {
        uint ax = a.Chunk & 0xFF, ay = a.Chunk >> 8, aSpan = 1u << a.m_chunkSize;
        uint bx = b.Chunk & 0xFF, by = b.Chunk >> 8, bSpan = 1u << b.m_chunkSize;
        return ax < bx + bSpan && bx < ax + aSpan && ay < by + bSpan && by < ay + aSpan;
    }

    public string GetChunkFilename(ChunkIndex chunk) => Get(chunk)?.m_filename;

    public ChunkInfo Get(ChunkIndex chunk) => Chunks.TryGetValue(chunk, out var info) ? info : null;

    public int GetNumZDOs(uint x, uint y, byte size) => Get(ChunkIndexFromXY(x, y, size))?.m_numZDOs ?? 0;

    public bool Save(string path, FileHelpers.FileSource fileSource)
    {
        var save = SaveFileHelper.CreateZPackageForWriting(path + MappingFile, fileSource);
        save.Pkg.Write(Chunks.Count);
        foreach (var kv in Chunks)
        {
            save.Pkg.Write(kv.Key.Chunk);
            save.Pkg.Write(kv.Key.m_chunkSize);
            save.Pkg.Write(kv.Value.m_numZDOs);
            save.Pkg.Write(kv.Value.m_filename);
        }
        return save.Finish();
    }

    /// <summary>The mapping saved in a world folder, or null when there is none.</summary>
    public static ChunkSaveMapping Load(string path)
    {
        if (!File.Exists(path + MappingFile)) return null;
        var pkg = new ZPackage(File.ReadAllBytes(path + MappingFile));
        var mapping = new ChunkSaveMapping();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var chunk = new ChunkIndex { Chunk = pkg.ReadUInt(), m_chunkSize = pkg.ReadByte() };
            mapping.Chunks[chunk] = new ChunkInfo { m_numZDOs = pkg.ReadInt(), m_filename = pkg.ReadString() };
        }
        return mapping;
    }
}
