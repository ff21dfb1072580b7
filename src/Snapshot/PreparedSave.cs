/*
 * Builds a save snapshot out of pooled copies of the game's ZDO objects and hands it to the game's
 * own save serialisation. Begin must be enumerated to the end to size the pool and empty the eight
 * replacement tables. Fill, Refresh and Record then load clones and table entries, ListChunk
 * composes every slot, and Publish followed by PublishTables
 * installs the SaveData and tables. After the game's save routine has run, FoldBack checks what
 * was installed and repairs entry bytes and chunk payloads held in SnapshotState. Trim and Release
 * bound the memory kept between snapshots.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace AsyncSave.Snapshot;

/// <summary>
/// Hand-off of the freshly built snapshot to vanilla serialisation.
///
/// <para>Each object is copied into a reusable clone, and each of the eight <c>ZDOExtraData</c>
/// save tables gets a dedicated replacement dictionary that is installed as the table vanilla
/// serialises. <see cref="Publish"/> builds a fresh <c>ZDOMan.SaveData</c> from the clone lists;
/// <see cref="FoldBack"/> refuses a SaveData that another mod replaced, re-serialises every
/// object whose save tables differ from the replacements, and rewrites every chunk whose list no
/// longer matches its composition.</para>
/// </summary>
internal static class PreparedSave
{
    public static bool Enabled;

    /// <summary>Clone pool, index addressed.</summary>
    private static ZDO[] _clones = new ZDO[0];

    /// <summary>One replacement per game table.</summary>
    private static readonly Table<BinarySearchDictionary<int, float>> Floats =
        new(() => ZDOExtraData.s_floats, () => ZDOExtraData.s_saveFloats,
            t => ZDOExtraData.s_saveFloats = t);
    private static readonly Table<BinarySearchDictionary<int, Vector3>> Vec3s =
        new(() => ZDOExtraData.s_vec3, () => ZDOExtraData.s_saveVec3s,
            t => ZDOExtraData.s_saveVec3s = t);
    private static readonly Table<BinarySearchDictionary<int, Quaternion>> Quats =
        new(() => ZDOExtraData.s_quats, () => ZDOExtraData.s_saveQuats,
            t => ZDOExtraData.s_saveQuats = t);
    private static readonly Table<BinarySearchDictionary<int, int>> Ints =
        new(() => ZDOExtraData.s_ints, () => ZDOExtraData.s_saveInts,
            t => ZDOExtraData.s_saveInts = t);
    private static readonly Table<BinarySearchDictionary<int, long>> Longs =
        new(() => ZDOExtraData.s_longs, () => ZDOExtraData.s_saveLongs,
            t => ZDOExtraData.s_saveLongs = t);
    private static readonly Table<BinarySearchDictionary<int, string>> Strings =
        new(() => ZDOExtraData.s_strings, () => ZDOExtraData.s_saveStrings,
            t => ZDOExtraData.s_saveStrings = t);
    private static readonly Table<BinarySearchDictionary<int, byte[]>> Bytes =
        new(() => ZDOExtraData.s_byteArrays, () => ZDOExtraData.s_saveByteArrays,
            t => ZDOExtraData.s_saveByteArrays = t);
    /// <summary>
    /// Connection data is not a BinarySearchDictionary, but it still goes through Table&lt;TV&gt;,
    /// since TV only has to be a reference type.
    /// </summary>
    private static readonly Table<ZDOConnectionHashData> Connections =
        new(() => ZDOExtraData.s_connectionsHashData, () => ZDOExtraData.s_saveConnections,
            t => ZDOExtraData.s_saveConnections = t);

    /// <summary>
    /// Every bulk operation loops over this array, and its order is the order Begin resets tables
    /// in, one per step. A table missing from it would never be reset, synced, published or diffed.
    /// </summary>
    private static readonly ITable[] Tables =
    {
        Floats, Vec3s, Quats, Ints, Longs, Strings, Bytes, Connections
    };

    /// <summary>One reusable list per chunk slot; see <see cref="ListChunk"/>.</summary>
    private static readonly List<List<ZDO>> _lists = new();

    /// <summary><c>List.version</c> as it stood right after each list was composed by
    /// <see cref="Publish"/>, so an untouched list costs one comparison in
    /// <see cref="ListMatches"/>.</summary>
    private static readonly List<int> _listVersions = new();

    /// <summary>The chunk entries of the last published SaveData, for <see cref="FoldBack"/>'s
    /// check that nothing replaced them.</summary>
    private static readonly List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> _published = new();

    /// <summary>Reused between calls.</summary>
    private static readonly HashSet<int> _marks = new();
    /// <summary>
    /// Holds chunk slots that Publish must recompose. _marks instead holds entry indexes into
    /// SnapshotState.Entries and _clones. CollectLiveChanges returns _marks itself, so its result
    /// is emptied by the next CollectLiveChanges or FoldBack call.
    /// </summary>
    private static readonly HashSet<int> _rebuild = new();

    /// <summary>Reused package for re-serialising clones.</summary>
    private static readonly ZPackage _pkg = new();

    /// <summary>
    /// FoldBack compares zdoMan.m_saveData to this by reference, so a SaveData swapped in by other
    /// code is caught even if its contents look the same.
    /// </summary>
    private static ZDOMan.SaveData _publishedData;

    /// <summary>Copies every instance field of one ZDO into another, built once as a
    /// <c>DynamicMethod</c>.</summary>
    private static readonly Action<ZDO, ZDO> CopyFields = BuildCopier();

    /// <summary>
    /// For every instance field of ZDO, including non-public ones, this emits a load from the first
    /// argument and a store into the second. The copy is therefore shallow: reference-typed fields
    /// end up pointing at the same objects in the live ZDO and the clone. Owning the method by ZDO
    /// with skipVisibility set lets the IL reach non-public fields.
    /// </summary>
    private static Action<ZDO, ZDO> BuildCopier()
    {
        var m = new DynamicMethod("AsyncSave_CopyZdo", null,
                                  new[] { typeof(ZDO), typeof(ZDO) },
                                  typeof(ZDO), skipVisibility: true);
        var il = m.GetILGenerator();
        foreach (var f in typeof(ZDO).GetFields(BindingFlags.Public | BindingFlags.NonPublic |
                                                BindingFlags.Instance))
        {
            // The destination must be on the stack before the source value: Ldarg_0 and Ldfld read
            // the source field, then Stfld writes it into the destination.
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, f);
            il.Emit(OpCodes.Stfld, f);
        }
        il.Emit(OpCodes.Ret);
        return (Action<ZDO, ZDO>)m.CreateDelegate(typeof(Action<ZDO, ZDO>));
    }

    /// <summary>Grows the clone pool to the expected count, then resets one table per step.</summary>
    public static IEnumerable<bool> Begin(int expected)
    {
        // The pool only grows here; Fill grows it further on demand and Trim shrinks it.
        if (_clones.Length < expected)
        {
            Array.Resize(ref _clones, expected);
        }
        for (var i = 0; i < Tables.Length; i++)
        {
            // The yield comes before each reset, so the first MoveNext only resizes the pool and
            // each later one resets one table. The ninth MoveNext resets the last table and
            // returns false. A caller that stops early leaves the later tables holding the
            // previous snapshot's entries.
            yield return true;
            Tables[i].Reset(expected);
        }
    }

    /// <summary>Records the extra-data tables captured for one object into the replacements.</summary>
    public static void Record(ZDOID uid, BinarySearchDictionary<int, float> floats,
                              BinarySearchDictionary<int, Vector3> vec3s,
                              BinarySearchDictionary<int, Quaternion> quats,
                              BinarySearchDictionary<int, int> ints,
                              BinarySearchDictionary<int, long> longs,
                              BinarySearchDictionary<int, string> strings,
                              BinarySearchDictionary<int, byte[]> bytes,
                              ZDOConnectionHashData conn)
    {
        // A null argument leaves any existing entry for uid in that replacement untouched rather
        // than removing it; only Refresh, through Sync, removes entries.
        if (floats != null) Floats.Mine[uid] = floats;
        if (vec3s != null) Vec3s.Mine[uid] = vec3s;
        if (quats != null) Quats.Mine[uid] = quats;
        if (ints != null) Ints.Mine[uid] = ints;
        if (longs != null) Longs.Mine[uid] = longs;
        if (strings != null) Strings.Mine[uid] = strings;
        if (bytes != null) Bytes.Mine[uid] = bytes;
        if (conn != null) Connections.Mine[uid] = conn;
    }

    /// <summary>Copies a live object's fields into the clone at <paramref name="index"/>, growing
    /// the pool when needed, and marks the clone as a save clone.</summary>
    public static void Fill(int index, ZDO live)
    {
        // Growth is to index + 1 at least, and otherwise by half the current length plus 1024.
        // E.g. a 2000-slot pool reached at index 2000 becomes 2000 + 1000 + 1024 = 4024 slots.
        if (index >= _clones.Length)
        {
            Array.Resize(ref _clones, Math.Max(index + 1, _clones.Length + (_clones.Length >> 1) + 1024));
        }

        var clone = _clones[index];
        // Clones are created lazily and kept across snapshots, so a slot may hold the previous
        // snapshot's object until CopyFields overwrites every field.
        if (clone == null) _clones[index] = clone = new ZDO();
        CopyFields(live, clone);
        clone.SaveClone = true;
    }

    /// <summary>Re-copies the object's fields and mirrors its live table entries into the
    /// replacements.</summary>
    public static void Refresh(int index, ZDO live)
    {
        // Unlike Record, Sync removes a replacement entry when the live table no longer holds the
        // uid, so data cleared since capture is dropped here too.
        Fill(index, live);
        foreach (var t in Tables) t.Sync(live.m_uid);
    }

    /// <summary>Marks every entry whose live table value differs from the replacement.</summary>
    public static HashSet<int> CollectLiveChanges()
    {
        _marks.Clear();
        foreach (var t in Tables)
        {
            // Diff is handed the replacement itself, so each mark is an entry index whose live
            // value no longer matches what was recorded. Every table is diffed: Dictionary's
            // counter does not move when a value is replaced or removed.
            t.Diff(t.MineAsSave, _marks);
        }
        return _marks;
    }

    #region Collection version counters

    /// <summary>Reads a collection's internal version counter, resolved once per type. If the
    /// type has no such field, every read returns a new value, so it always reads as
    /// changed.</summary>
    private static class ChangeCounter<T> where T : class
    {
        /// <summary>Unknown layout: a per-read counter with no base.</summary>
        private static int _unknown;

        /// <summary>Reads the collection's version as it stands now.</summary>
        public static int Of(T collection) =>
            collection == null ? 0 : Ref != null ? Ref(collection) : ++_unknown;

        /// <summary>
        /// Find runs before Of first reads this field. A null result sends every Of call to the
        /// _unknown counter, so with no version field the collection always reads as changed.
        /// </summary>
        private static readonly AccessTools.FieldRef<T, int> Ref = Find();

        /// <summary>The first <c>int</c> field named <c>version</c> or <c>_version</c>.</summary>
        private static AccessTools.FieldRef<T, int> Find()
        {
            foreach (var name in new[] { "version", "_version" })
            {
                var f = AccessTools.Field(typeof(T), name);
                // The property pattern matches any non-null field and binds its type, which must
                // be exactly int. "version" is tried before "_version", and the first int match
                // wins.
                if (f is { FieldType: { } vt } && vt == typeof(int))
                {
                    return AccessTools.FieldRefAccess<T, int>(f);
                }
            }
            return null;
        }
    }

    #endregion

    #region Chunk-list composition and verification

    /// <summary>Composes slot <paramref name="slot"/>'s reusable chunk list from its clones in
    /// index order.</summary>
    public static void ListChunk(int slot)
    {
        // Lists are added up to slot and then reused. Publish indexes _lists for every slot below
        // ChunkCount, so ListChunk must have run for each of those slots first.
        while (_lists.Count <= slot)
        {
            _lists.Add(new List<ZDO>());
        }
        var list = _lists[slot];
        list.Clear();

        var range = SnapshotState.ChunkRanges[slot];
        // Capacity is reset to the exact count when it is too small, or when it exceeds four times
        // the count plus 65536. E.g. for 1000 entries, any capacity above 69536 shrinks to 1000,
        // while 5000 is kept.
        if (list.Capacity < range.Count || list.Capacity > range.Count * 4 + 65536)
        {
            list.Capacity = range.Count;
        }
        var end = range.Start + range.Count;
        for (var i = range.Start; i < end; i++)
        {
            // Clones are taken from a contiguous run of _clones in index order, so each chunk's
            // clones must occupy exactly the run that ChunkRanges gives for that slot.
            list.Add(_clones[i]);
        }
    }

    #endregion

    #region Publish and the fold-back

    /// <summary>Builds this snapshot's <c>ZDOMan.SaveData</c>: recomposes the lists of chunks with
    /// pending removals, appends the overflow clones, and installs a fresh SaveData with one
    /// entry per chunk in vanilla order.</summary>
    public static void Publish(ZDOMan zdoMan)
    {
        var entries = SnapshotState.Entries;
        var ranges = SnapshotState.ChunkRanges;
        var over = SnapshotState.Overflow;
        var removes = SnapshotState.PendingRemoves;
        // Lets the overflow loop skip the set lookup when nothing is pending removal.
        var filter = removes.Count > 0;

        // Only chunks holding a pending remove are recomposed.
        _rebuild.Clear();
        // A uid missing from Visited, or whose index lies in no chunk range (RunOf returns -1),
        // marks no slot. Overflow clones are filtered separately below.
        foreach (var uid in removes)
        {
            if (SnapshotState.Visited.TryGetIndex(uid, out var index))
            {
                var run = RunOf(index);
                if (run >= 0)
                {
                    _rebuild.Add(run);
                }
            }
        }

        // Refilled in slot order, so element i belongs to slot i, which is how ListMatches looks
        // it up.
        _listVersions.Clear();
        var oi = 0;
        for (var slot = 0; slot < SnapshotState.ChunkCount; slot++)
        {
            var list = _lists[slot];
            var range = ranges[slot];
            // Slots without a pending remove keep the list ListChunk composed. Rebuilt slots drop
            // removed uids but keep index order.
            if (_rebuild.Contains(slot))
            {
                list.Clear();
                var end = range.Start + range.Count;
                for (var i = range.Start; i < end; i++)
                {
                    if (!removes.Contains(entries[i].Uid))
                    {
                        list.Add(_clones[i]);
                    }
                }
            }
            // Each overflow value packs the slot in its high 32 bits and the global entry index in
            // its low 32 bits. E.g. (3L << 32) | 7000 appends clone 7000 to slot 3. The values
            // must be sorted by slot: oi only moves forward, so a value for an earlier slot would
            // never be appended. Lists not rebuilt here are appended to without clearing, so each
            // slot needs a fresh ListChunk before every Publish, or its overflow clones would
            // appear twice.
            while (oi < over.Count && (int)(over[oi] >> 32) == slot)
            {
                var gi = (int)over[oi++];
                if (!filter || !removes.Contains(entries[gi].Uid))
                {
                    list.Add(_clones[gi]);
                }
            }
            _listVersions.Add(ChangeCounter<List<ZDO>>.Of(list));
        }

        var data = new ZDOMan.SaveData();
        _published.Clear();
        // Chunk entries in the order vanilla would create them.
        var chunkAdds = SnapshotState.SlotsInVanillaOrder();
        for (var n = 0; n < SnapshotState.ChunkCount; n++)
        {
            var slot = chunkAdds[n];
            // The same tuple instances go into the SaveData and into _published, in the same
            // order, so FoldBack can compare them position by position by reference.
            var entry = new Tuple<ZoneSystem.ChunkIndex, List<ZDO>>(ranges[slot].Index, _lists[slot]);
            data.m_objectsByChunk.Add(entry);
            _published.Add(entry);
        }
        data.m_numFiles = SnapshotState.TotalChunkFiles + 4;
        data.m_dirtyFiles = data.m_objectsByChunk.Count + 4;
        zdoMan.m_saveData = data;
        _publishedData = data;

        // This runs after the lists are built, so removed uids are neither listed nor kept in the
        // replacements.
        if (filter)
        {
            foreach (var uid in removes)
            {
                foreach (var t in Tables) t.Remove(uid);
            }
        }
    }

    /// <summary>Binary search for the chunk slot whose index range holds
    /// <paramref name="index"/>; -1 if none.</summary>
    private static int RunOf(int index)
    {
        // Requires ChunkRanges sorted by Start and not overlapping; an empty range never matches.
        // E.g. with ranges [0,100) and [100,250), index 180 fails mid 0 because 180 ≥ 100, so lo
        // becomes 1, and mid 1 holds it, so 1 is returned.
        var ranges = SnapshotState.ChunkRanges;
        var lo = 0;
        var hi = SnapshotState.ChunkCount - 1;
        while (lo <= hi)
        {
            var mid = (lo + hi) >> 1;
            if (index < ranges[mid].Start) hi = mid - 1;
            else if (index >= ranges[mid].Start + ranges[mid].Count) lo = mid + 1;
            else return mid;
        }
        return -1;
    }

    /// <summary>Installs every replacement as the <c>s_save*</c> table vanilla serialises.</summary>
    public static void PublishTables()
    {
        foreach (var t in Tables) t.Publish();
    }

    /// <summary>Checks that the published SaveData and its chunk list are unchanged, then
    /// re-serialises every object whose save tables differ from the replacements and rewrites
    /// every chunk whose list no longer matches its composition.</summary>
    public static void FoldBack(ZDOMan zdoMan, out int reserialized, out int overridden)
    {
        reserialized = 0;
        overridden = 0;
        var data = zdoMan.m_saveData;
        var chunks = data?.m_objectsByChunk;
        // A null SaveData, a different instance, or a different chunk count all abort by exception
        // before any repair is made. The out counts are already zero at that point.
        if (data != _publishedData || chunks == null || chunks.Count != _published.Count)
        {
            throw new HookChangedSaveException("another mod replaced the prepared save or changed its chunk list");
        }
        for (var i = 0; i < chunks.Count; i++)
        {
            // Entries are compared by reference, so an entry swapped for an equal-looking tuple
            // still fails.
            if (chunks[i] != _published[i])
            {
                throw new HookChangedSaveException("another mod changed the prepared save's chunk list");
            }
        }

        // Find, per table, which entries the save table holds differently from the replacement.
        _marks.Clear();
        // Every table is diffed: Dictionary's counter does not move when a value is replaced or
        // removed. Diff compares a save table another mod installed against the replacement, and
        // the replacement, which hooks edit in place, against the live table, and marks the entry
        // indexes where they disagree.
        foreach (var t in Tables)
        {
            t.Diff(t.CurrentSave, _marks);
        }

        var entries = SnapshotState.Entries;
        foreach (var index in _marks)
        {
            // The clone is saved again as it stands. Fresh bytes are appended to the snapshot
            // buffer and the entry is repointed at them; marks come in set order, not index order.
            Reserialize(_clones[index], ref entries[index]);
            reserialized++;
        }

        // One cursor walks Overflow across all slots in order. ListMatches advances it past each
        // slot's values even when it returns early, so later slots start at their own values.
        var overflowCursor = 0;
        for (var slot = 0; slot < SnapshotState.ChunkCount; slot++)
        {
            // A slot whose list differs from the published composition gets its whole payload
            // replaced by its list's serialised contents.
            if (ListMatches(slot, ref overflowCursor)) continue;

            Override(slot, _lists[slot]);
            overridden++;
        }
    }

    /// <summary>Whether the slot's list is the composition <see cref="Publish"/> wrote (same
    /// clones, same index order, removals dropped, appends in overflow order), compared in place.
    /// Also advances <paramref name="cursor"/> past this slot's overflow indexes, checked or
    /// not.</summary>
    private static bool ListMatches(int slot, ref int cursor)
    {
        var list = _lists[slot];
        var over = SnapshotState.Overflow;
        // Recorded by Publish after it finished this slot, so an equal counter proves the list
        // was not touched since.
        if (ChangeCounter<List<ZDO>>.Of(list) == _listVersions[slot])
        {
            while (cursor < over.Count && (int)(over[cursor] >> 32) == slot) cursor++;
            return true;
        }

        var entries = SnapshotState.Entries;
        var removes = SnapshotState.PendingRemoves;
        var filter = removes.Count > 0;
        var range = SnapshotState.ChunkRanges[slot];
        var matches = true;
        var j = 0;                          // expected position in `list`
        var end = range.Start + range.Count;
        // The loop stops at the first mismatch, but the overflow loop below still runs so the
        // cursor moves past this slot's values.
        for (var i = range.Start; i < end && matches; i++)
        {
            if (filter && removes.Contains(entries[i].Uid)) continue;
            matches = j < list.Count && list[j++] == _clones[i];
        }
        while (cursor < over.Count && (int)(over[cursor] >> 32) == slot)
        {
            var i = (int)over[cursor++];
            if (matches && (!filter || !removes.Contains(entries[i].Uid)))
            {
                matches = j < list.Count && list[j++] == _clones[i];
            }
        }
        // j == list.Count rejects extra trailing items. E.g. expected clones [5, 6] against a list
        // [5, 6, 9] match both positions, but leave j = 2 against a count of 3.
        return matches && j == list.Count;
    }

    /// <summary>Re-serialises a clone into the snapshot buffer and points its entry at the new
    /// bytes.</summary>
    private static void Reserialize(ZDO clone, ref SnapshotEntry e)
    {
        // Clearing first and flushing before Length is read makes the stream hold exactly this
        // clone's bytes. GetBuffer exposes the backing array, of which only the first n bytes are
        // used.
        _pkg.Clear();
        clone.Save(_pkg);
        _pkg.Flush();
        var ms = _pkg.m_stream;
        var n = (int)ms.Length;
        var buf = SnapshotState.Buffer;
        // Block and Position are read only after EnsureFree, so the entry records wherever room
        // was made for n bytes.
        buf.EnsureFree(n);
        Buffer.BlockCopy(ms.GetBuffer(), 0, buf.Data, buf.Position, n);
        e.Block = buf.Block;
        e.Offset = buf.Position;
        e.Length = n;
        // Advancing Position last claims the bytes, so the next write starts after them.
        buf.Position += n;
    }

    /// <summary>Replaces a whole chunk's payload with the serialised list.</summary>
    private static void Override(int slot, List<ZDO> list)
    {
        // All clones in the list are written back-to-back into one package, and OverrideCount
        // records how many objects the resulting array holds.
        _pkg.Clear();
        foreach (var o in list)
        {
            o.Save(_pkg);
        }
        SnapshotState.ChunkRanges[slot].Override = _pkg.GetArray();
        SnapshotState.ChunkRanges[slot].OverrideCount = list.Count;
    }

    /// <summary>Shrinks the clone pool when it is far above use, and drops the chunk lists past
    /// this snapshot's chunk count.</summary>
    public static void Trim(int used)
    {
        // The target is 1.5 times use with a floor of 1024, and the pool shrinks to it only when
        // it is more than twice that size. E.g. used 10000 gives a target of 15000, so a pool
        // above 30000 drops to 15000, while a pool of exactly 30000 is kept.
        var target = Math.Max(used + (used >> 1), 1024);
        if (_clones.Length > target * 2)
        {
            Array.Resize(ref _clones, target);
        }
        if (_lists.Count > SnapshotState.ChunkCount)
        {
            // A later ListChunk for a higher slot creates fresh lists.
            _lists.RemoveRange(SnapshotState.ChunkCount, _lists.Count - SnapshotState.ChunkCount);
        }
    }

    #endregion

    /// <summary>Disables the hand-off and drops all retained state.</summary>
    public static void Release()
    {
        Enabled = false;
        // Replaced rather than cleared, so the clones can be reclaimed; Begin and Fill regrow the
        // pool from empty.
        _clones = Array.Empty<ZDO>();
        _lists.Clear();
        _listVersions.Clear();
        _published.Clear();
        _publishedData = null;
        foreach (var t in Tables) t.Release();
    }

    /// <summary>One game table and its replacement.</summary>
    private sealed class Table<TV> : ITable where TV : class
    {
        /// <summary>
        /// The delegates read and write the game's static fields at each use, so a table swapped in
        /// later by the game or other code is the one compared.
        /// </summary>
        public Table(Func<Dictionary<ZDOID, TV>> live, Func<Dictionary<ZDOID, TV>> save,
                     Action<Dictionary<ZDOID, TV>> setSave)
        {
            _live = live;
            _save = save;
            _setSave = setSave;
        }

        /// <summary>
        /// Reset and Release may swap in a new instance, so a reference taken earlier can go stale.
        /// </summary>
        public Dictionary<ZDOID, TV> Mine = new(ZdoIdComparer.Instance);
        private readonly Func<Dictionary<ZDOID, TV>> _live;
        private readonly Func<Dictionary<ZDOID, TV>> _save;
        private readonly Action<Dictionary<ZDOID, TV>> _setSave;
        /// <summary>
        /// Size Mine was allocated for or has grown to. Dictionary exposes no capacity here, so
        /// Reset uses this to choose between Clear and a fresh allocation.
        /// </summary>
        private int _capacity;

        /// <summary>Empties the replacement, reallocating it only when it is too small or far too
        /// large for this snapshot.</summary>
        public void Reset(int expected)
        {
            // The wanted size is the smaller of the expected count and the live table's size. E.g.
            // with want 1000, a capacity of 500 reallocates, 5000 is only cleared because it is
            // not above 65536, and 300000 reallocates because it is over both 4 × 1000 and 65536.
            var want = Math.Min(expected, _live().Count);
            if (want > _capacity || _capacity > 4 * want && _capacity > 65536)
            {
                Mine = new Dictionary<ZDOID, TV>(want, ZdoIdComparer.Instance);
                _capacity = want;
            }
            else Mine.Clear();
        }

        public void Sync(ZDOID uid)
        {
            if (_live().TryGetValue(uid, out var v)) Mine[uid] = v;
            else Mine.Remove(uid);
        }

        public void Remove(ZDOID uid) => Mine.Remove(uid);

        /// <summary>Installs the replacement as the table vanilla serialises.</summary>
        public void Publish()
        {
            // Lets Reset see how large Mine actually grew through Record and Refresh.
            if (Mine.Count > _capacity) _capacity = Mine.Count;
            _setSave(Mine);
        }

        /// <summary>The replacement.</summary>
        public object MineAsSave => Mine;

        /// <summary>The table vanilla currently serialises.</summary>
        public object CurrentSave => _save();

        /// <summary>Records each entry the given table holds differently from the replacement, or
        /// from the live table when it is the replacement itself.</summary>
        public void Diff(object saveObj, HashSet<int> marks)
        {
            // Any other type marks nothing. Values are compared by reference, and a key missing on
            // one side reads as null. The branch picks the cheaper walk: when the live table has
            // no more entries than the snapshot, it walks live and then save; otherwise it walks
            // every snapshot entry. E.g. 200 live entries against 10000 entries takes the first
            // branch.
            if (saveObj is not Dictionary<ZDOID, TV> save) return;
            // Named live below, it is the replacement when another mod installed its own table.
            var live = save == Mine ? _live() : Mine;
            var visited = SnapshotState.Visited;
            var removes = SnapshotState.PendingRemoves;
            var n = SnapshotState.EntryCount;
            if (live.Count <= n)
            {
                foreach (var kv in live)
                {
                    // In both branches, uids the snapshot never visited or that are pending
                    // removal are ignored.
                    if (!visited.TryGetIndex(kv.Key, out var index) || removes.Contains(kv.Key)) continue;
                    save.TryGetValue(kv.Key, out var old);
                    if (old != kv.Value) marks.Add(index);
                }
                // Catches keys still present in save but gone from live, which the first loop
                // cannot see.
                foreach (var kv in save)
                {
                    if (!live.ContainsKey(kv.Key) && visited.TryGetIndex(kv.Key, out var index) &&
                        !removes.Contains(kv.Key))
                    {
                        marks.Add(index);
                    }
                }
            }
            else
            {
                var slots = SnapshotState.Entries;
                for (var i = 0; i < n; i++)
                {
                    var uid = slots[i].Uid;
                    live.TryGetValue(uid, out var now);
                    save.TryGetValue(uid, out var old);
                    // A uid absent from both tables reads null on both sides and is not marked.
                    if (now != old && !removes.Contains(uid)) marks.Add(i);
                }
            }
        }

        /// <summary>Drops the replacement's storage.</summary>
        public void Release()
        {
            // With _capacity at 0, the next Reset that wants any entries allocates afresh.
            Mine = new Dictionary<ZDOID, TV>(ZdoIdComparer.Instance);
            _capacity = 0;
        }
    }

    /// <summary>
    /// Non-generic view of Table&lt;TV&gt;, so the eight differently typed tables fit in one array.
    /// Diff takes object because its save table comes from MineAsSave or CurrentSave.
    /// </summary>
    private interface ITable
    {
        void Reset(int expected);
        void Sync(ZDOID uid);
        void Remove(ZDOID uid);
        void Publish();
        void Diff(object save, HashSet<int> marks);
        object MineAsSave { get; }
        object CurrentSave { get; }
        void Release();
    }
}
