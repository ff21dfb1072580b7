/*
 * Stand-in for the game's networked objects: ZDOID, ZDO with its one saved record format (Save
 * writes it, Deserialize reads it), the per-object extra-data tables of ZDOExtraData, and the
 * sorted BinarySearchDictionary those tables hold.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public int UserKey;
    public uint ID;

    public static readonly ZDOID None = new ZDOID(0, 0);

    public ZDOID(int userKey, uint id)
    {
        UserKey = userKey;
        ID = id;
    }

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserKey == b.UserKey && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => UserKey.GetHashCode() ^ ((int)ID * 7919);
    public override string ToString() => UserKey + ":" + ID;
}

public class BinarySearchDictionary<TKey, TValue> where TKey : IComparable<TKey>
{
    public TKey[] m_keys = new TKey[4];
    public TValue[] m_values = new TValue[4];
    private int m_count;

    public int Count => m_count;

    private int Find(TKey key) => Array.BinarySearch(m_keys, 0, m_count, key);

    public TValue this[TKey key]
    {
        get
        {
            int i = Find(key);
            if (i < 0) throw new KeyNotFoundException(key.ToString());
            return m_values[i];
        }
        set
        {
            int i = Find(key);
            if (i >= 0) { m_values[i] = value; return; }
            i = ~i;
            if (m_count == m_keys.Length)
            {
                Array.Resize(ref m_keys, m_count * 2);
                Array.Resize(ref m_values, m_count * 2);
            }
            Array.Copy(m_keys, i, m_keys, i + 1, m_count - i);
            Array.Copy(m_values, i, m_values, i + 1, m_count - i);
            m_keys[i] = key;
            m_values[i] = value;
            m_count++;
        }
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
        int i = Find(key);
        value = i >= 0 ? m_values[i] : default;
        return i >= 0;
    }

    public bool Remove(TKey key)
    {
        int i = Find(key);
        if (i < 0) return false;
        m_count--;
        Array.Copy(m_keys, i + 1, m_keys, i, m_count - i);
        Array.Copy(m_values, i + 1, m_values, i, m_count - i);
        return true;
    }

    public BinarySearchDictionary<TKey, TValue> Clone()
    {
        var copy = (BinarySearchDictionary<TKey, TValue>)MemberwiseClone();
        copy.m_keys = (TKey[])m_keys.Clone();
        copy.m_values = (TValue[])m_values.Clone();
        return copy;
    }
}

public class ZDOConnectionHashData
{
    public byte m_type;
    public int m_hash;

    public ZDOConnectionHashData(byte type, int hash)
    {
        m_type = type;
        m_hash = hash;
    }
}

/// <summary>A live link from one object to another; saved as its hash data.</summary>
public class ZDOConnection
{
    public byte m_type;
    public ZDOID m_target;
}

public static class ZDOExtraData
{
    public static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_floats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_vec3 = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_quats = new Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_ints = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_longs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_strings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_byteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
    public static Dictionary<ZDOID, ZDOConnectionHashData> s_connectionsHashData = new Dictionary<ZDOID, ZDOConnectionHashData>();
    public static Dictionary<ZDOID, ZDOConnection> s_connections = new Dictionary<ZDOID, ZDOConnection>();

    public static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_saveFloats;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_saveVec3s;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_saveQuats;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_saveInts;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_saveLongs;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_saveStrings;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_saveByteArrays;
    public static Dictionary<ZDOID, ZDOConnectionHashData> s_saveConnections;

    /// <summary>Keys that live for the session only and are never saved.</summary>
    public static readonly HashSet<int> s_sessionOnlyKeys = new HashSet<int>();

    /// <summary>Copies the live tables into the save tables, one copy per object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PrepareSave()
    {
        s_saveFloats = Copy(s_floats);
        s_saveVec3s = Copy(s_vec3);
        s_saveQuats = Copy(s_quats);
        s_saveInts = Copy(s_ints);
        s_saveLongs = Copy(s_longs);
        s_saveStrings = Copy(s_strings);
        s_saveByteArrays = Copy(s_byteArrays);
        s_saveConnections = new Dictionary<ZDOID, ZDOConnectionHashData>(s_connectionsHashData);
    }

    private static Dictionary<ZDOID, BinarySearchDictionary<int, T>> Copy<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> live)
    {
        var copy = new Dictionary<ZDOID, BinarySearchDictionary<int, T>>(live.Count);
        foreach (var kv in live) copy[kv.Key] = kv.Value.Clone();
        return copy;
    }

    public static void ClearSave()
    {
        s_saveFloats = null;
        s_saveVec3s = null;
        s_saveQuats = null;
        s_saveInts = null;
        s_saveLongs = null;
        s_saveStrings = null;
        s_saveByteArrays = null;
        s_saveConnections = null;
    }

    /// <summary>Rebuilds the saved form of every live connection from its target.</summary>
    public static void RegenerateConnectionHashData()
    {
        foreach (var kv in s_connections)
        {
            if (kv.Value.m_target == ZDOID.None) s_connectionsHashData.Remove(kv.Key);
            else s_connectionsHashData[kv.Key] = new ZDOConnectionHashData(kv.Value.m_type, kv.Value.m_target.GetHashCode());
        }
    }

    public static void Set<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID uid, int key, T value)
    {
        if (!table.TryGetValue(uid, out var values)) table[uid] = values = new BinarySearchDictionary<int, T>();
        values[key] = value;
    }

    /// <summary>Drops every live entry of one object.</summary>
    public static void Release(ZDOID uid)
    {
        s_floats.Remove(uid);
        s_vec3.Remove(uid);
        s_quats.Remove(uid);
        s_ints.Remove(uid);
        s_longs.Remove(uid);
        s_strings.Remove(uid);
        s_byteArrays.Remove(uid);
        s_connectionsHashData.Remove(uid);
        s_connections.Remove(uid);
    }

    public static void Reset()
    {
        s_floats.Clear();
        s_vec3.Clear();
        s_quats.Clear();
        s_ints.Clear();
        s_longs.Clear();
        s_strings.Clear();
        s_byteArrays.Clear();
        s_connectionsHashData.Clear();
        s_connections.Clear();
        ClearSave();
    }
}

public class ZDO
{
    private const int DataFlagsTypeMask = 3;
    private const int DataFlagsPersistDistantMask = 3 << 2;
    private const int FlagPersistent = 1 << 2;
    private const int FlagRotation = 1 << 12;
    private const int FlagSmallPos = 1 << 13;

    public ZDOID m_uid;
    public Vector3 m_position;
    /// <summary>Euler angles in degrees.</summary>
    public Vector3 m_rotation;
    public int m_prefab;
    /// <summary>Bits 0-1 type, bit 2 persistent, bit 3 distant.</summary>
    public byte m_dataFlags;
    public uint DataRevision;
    public bool SaveClone;

    public bool Persistent => (m_dataFlags & FlagPersistent) != 0;

    public int GetPrefab() => m_prefab;

    public ZoneSystem.SectorIndex GetSectorIndex()
    {
        int zx = Math.Clamp((int)Math.Floor((m_position.x + 32f) / 64f), -256, 255);
        int zy = Math.Clamp((int)Math.Floor((m_position.z + 32f) / 64f), -256, 255);
        return ZoneSystem.SectorToIndex(zx, zy);
    }

    /// <summary>Every data change ends here: the revision moves on and the object's chunk is dirty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncreaseDataRevision()
    {
        DataRevision++;
        ZDOMan.instance?.MarkDirty(this);
    }

    public void Set(int key, float value) { ZDOExtraData.Set(ZDOExtraData.s_floats, m_uid, key, value); IncreaseDataRevision(); }
    public void Set(int key, Vector3 value) { ZDOExtraData.Set(ZDOExtraData.s_vec3, m_uid, key, value); IncreaseDataRevision(); }
    public void Set(int key, Quaternion value) { ZDOExtraData.Set(ZDOExtraData.s_quats, m_uid, key, value); IncreaseDataRevision(); }
    public void Set(int key, int value) { ZDOExtraData.Set(ZDOExtraData.s_ints, m_uid, key, value); IncreaseDataRevision(); }
    public void Set(int key, long value) { ZDOExtraData.Set(ZDOExtraData.s_longs, m_uid, key, value); IncreaseDataRevision(); }
    public void Set(int key, string value) { ZDOExtraData.Set(ZDOExtraData.s_strings, m_uid, key, value); IncreaseDataRevision(); }
    public void Set(int key, byte[] value) { ZDOExtraData.Set(ZDOExtraData.s_byteArrays, m_uid, key, value); IncreaseDataRevision(); }

    public void SetConnection(byte type, ZDOID target)
    {
        ZDOExtraData.s_connections[m_uid] = new ZDOConnection { m_type = type, m_target = target };
        IncreaseDataRevision();
    }

    public void SetRotation(Vector3 euler)
    {
        m_rotation = euler;
        IncreaseDataRevision();
    }

    /// <summary>A copy for the save thread; Save then reads the s_save* tables.</summary>
    public ZDO CloneForSave()
    {
        var clone = (ZDO)MemberwiseClone();
        clone.SaveClone = true;
        return clone;
    }

    private static BinarySearchDictionary<int, T> Of<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID uid) =>
        table != null && table.TryGetValue(uid, out var values) ? values : null;

    private static int Kept<T>(BinarySearchDictionary<int, T> values)
    {
        if (values == null) return 0;
        int n = 0;
        for (int i = 0; i < values.Count; i++) if (!ZDOExtraData.s_sessionOnlyKeys.Contains(values.m_keys[i])) n++;
        return n;
    }

    public void Save(ZPackage pkg)
    {
        var floats = Of(SaveClone ? ZDOExtraData.s_saveFloats : ZDOExtraData.s_floats, m_uid);
        var vec3s = Of(SaveClone ? ZDOExtraData.s_saveVec3s : ZDOExtraData.s_vec3, m_uid);
        var quats = Of(SaveClone ? ZDOExtraData.s_saveQuats : ZDOExtraData.s_quats, m_uid);
        var ints = Of(SaveClone ? ZDOExtraData.s_saveInts : ZDOExtraData.s_ints, m_uid);
        var longs = Of(SaveClone ? ZDOExtraData.s_saveLongs : ZDOExtraData.s_longs, m_uid);
        var strings = Of(SaveClone ? ZDOExtraData.s_saveStrings : ZDOExtraData.s_strings, m_uid);
        var bytes = Of(SaveClone ? ZDOExtraData.s_saveByteArrays : ZDOExtraData.s_byteArrays, m_uid);
        var connections = SaveClone ? ZDOExtraData.s_saveConnections : ZDOExtraData.s_connectionsHashData;
        ZDOConnectionHashData conn = null;
        connections?.TryGetValue(m_uid, out conn);

        int flags = conn != null ? 1 : 0;
        if (Kept(floats) > 0) flags |= 1 << 1;
        if (Kept(vec3s) > 0) flags |= 1 << 2;
        if (Kept(quats) > 0) flags |= 1 << 3;
        if (Kept(ints) > 0) flags |= 1 << 4;
        if (Kept(longs) > 0) flags |= 1 << 5;
        if (Kept(strings) > 0) flags |= 1 << 6;
        if (Kept(bytes) > 0) flags |= 1 << 7;
        flags |= (m_dataFlags & (DataFlagsTypeMask | DataFlagsPersistDistantMask)) << 8;
        bool rotation = m_rotation != Vector3.zero;
        bool small = m_position.y == 0f;
        if (rotation) flags |= FlagRotation;
        if (small) flags |= FlagSmallPos;

        pkg.Write(m_uid.UserKey);
        pkg.Write(m_uid.ID);
        pkg.Write((ushort)flags);
        pkg.Write(m_prefab);
        pkg.Write(m_position.x);
        if (!small) pkg.Write(m_position.y);
        pkg.Write(m_position.z);
        if (rotation) WriteRotation(pkg, m_rotation);
        if (conn != null)
        {
            pkg.Write(conn.m_type);
            pkg.Write(conn.m_hash);
        }
        WriteTable(pkg, floats, pkg.Write);
        WriteTable(pkg, vec3s, pkg.Write);
        WriteTable(pkg, quats, pkg.Write);
        WriteTable(pkg, ints, pkg.Write);
        WriteTable(pkg, longs, pkg.Write);
        WriteTable(pkg, strings, pkg.Write);
        WriteTable(pkg, bytes, pkg.Write);
    }

    private static void WriteTable<T>(ZPackage pkg, BinarySearchDictionary<int, T> values, Action<T> write)
    {
        int kept = Kept(values);
        if (kept == 0) return;
        if (kept < 0x80) pkg.Write((byte)kept);
        else
        {
            pkg.Write((byte)((kept >> 8) | 0x80));
            pkg.Write((byte)kept);
        }
        for (int i = 0; i < values.Count; i++)
        {
            if (ZDOExtraData.s_sessionOnlyKeys.Contains(values.m_keys[i])) continue;
            pkg.Write(values.m_keys[i]);
            write(values.m_values[i]);
        }
    }

    /// <summary>Half-degree steps: y alone in two bytes (bit 15 set) when x and z are zero, else
    /// ten bits an axis in two ushorts, high half first.</summary>
    private static void WriteRotation(ZPackage pkg, Vector3 euler)
    {
        // Here the angles are stored in half-degree steps, so a loaded angle can differ from the
        // saved one, while the game writes the three Euler angles as full floats.
        uint rx = Utils.QuantizeHalfDegrees(euler.x);
        uint ry = Utils.QuantizeHalfDegrees(euler.y);
        uint rz = Utils.QuantizeHalfDegrees(euler.z);
        if ((rx | rz) == 0)
        {
            pkg.Write((ushort)(ry | (1 << 15)));
            return;
        }
        uint word = rx | (ry << 10) | (rz << 20);
        pkg.Write((ushort)(word >> 16));
        pkg.Write((ushort)word);
    }

    /// <summary>Reads one record into this object; like data from the network it bumps the
    /// revision and dirties the chunk.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        m_uid = new ZDOID(pkg.ReadInt(), pkg.ReadUInt());
        int flags = pkg.ReadUShort();
        m_dataFlags = (byte)((flags >> 8) & (DataFlagsTypeMask | DataFlagsPersistDistantMask));
        m_prefab = pkg.ReadInt();
        float x = pkg.ReadSingle();
        float y = (flags & FlagSmallPos) != 0 ? 0f : pkg.ReadSingle();
        m_position = new Vector3(x, y, pkg.ReadSingle());
        m_rotation = Vector3.zero;
        if ((flags & FlagRotation) != 0)
        {
            uint first = pkg.ReadUShort();
            if ((first & (1 << 15)) != 0) m_rotation = new Vector3(0f, (first & 0x7FFF) / 2f, 0f);
            else
            {
                uint word = (first << 16) | pkg.ReadUShort();
                m_rotation = new Vector3((word & 0x3FF) / 2f, ((word >> 10) & 0x3FF) / 2f, ((word >> 20) & 0x3FF) / 2f);
            }
        }
        ZDOExtraData.Release(m_uid);
        if ((flags & 1) != 0) ZDOExtraData.s_connectionsHashData[m_uid] = new ZDOConnectionHashData(pkg.ReadByte(), pkg.ReadInt());
        if ((flags & (1 << 1)) != 0) ReadTable(pkg, ZDOExtraData.s_floats, pkg.ReadSingle);
        if ((flags & (1 << 2)) != 0) ReadTable(pkg, ZDOExtraData.s_vec3, pkg.ReadVector3);
        if ((flags & (1 << 3)) != 0) ReadTable(pkg, ZDOExtraData.s_quats, pkg.ReadQuaternion);
        if ((flags & (1 << 4)) != 0) ReadTable(pkg, ZDOExtraData.s_ints, pkg.ReadInt);
        if ((flags & (1 << 5)) != 0) ReadTable(pkg, ZDOExtraData.s_longs, pkg.ReadLong);
        if ((flags & (1 << 6)) != 0) ReadTable(pkg, ZDOExtraData.s_strings, pkg.ReadString);
        if ((flags & (1 << 7)) != 0) ReadTable(pkg, ZDOExtraData.s_byteArrays, pkg.ReadByteArray);
        DataRevision++;
        ZDOMan.instance?.MarkDirty(this);
    }

    private void ReadTable<T>(ZPackage pkg, Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, Func<T> read)
    {
        int count = pkg.ReadByte();
        if ((count & 0x80) != 0) count = ((count & 0x7F) << 8) | pkg.ReadByte();
        for (int i = 0; i < count; i++)
        {
            int key = pkg.ReadInt();
            ZDOExtraData.Set(table, m_uid, key, read());
        }
    }
}
