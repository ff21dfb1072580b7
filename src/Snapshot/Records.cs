/*
 * Provides the ZDOID hashing used by the snapshot sets, and VisitedSet, an open-addressed table
 * that maps each ZDOID to one entry index with linear probing. A slot counts as occupied only when
 * its stamp equals the table's current stamp, so Clear just advances the stamp and stale slots
 * read as empty. The table doubles at three-quarters full, rehashing live slots under the same
 * stamp, and splits large tables into segments of 2^22 slots.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace AsyncSave.Snapshot
{
    internal sealed class ZdoIdComparer : IEqualityComparer<ZDOID>
    {
        private ZdoIdComparer() { }
        public bool Equals(ZDOID a, ZDOID b) => a == b;
        public int GetHashCode(ZDOID id) => Hash(id);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int Hash(ZDOID id) => ((int)id.ID * 397) ^ id.UserKey;

        public static readonly ZdoIdComparer Instance = new ZdoIdComparer();
    }

    // Open-addressed map from ZDOID to entry index. Clear bumps a stamp instead of wiping
    // the table, and the slots live in fixed-size segments.
    internal sealed class VisitedSet
    {
        private const int SegShift = 22;
        private const int SegSlots = 1 << SegShift;
        private const int SegMask = SegSlots - 1;
        private const int MaxSlots = 1 << 30;

        private Slot[][] _segs;
        private int _mask;
        private int _count;
        private int _growAt;
        private uint _stamp;

        public int Count => _count;
        public int Capacity => _mask + 1;

        private struct Slot
        {
            public uint Stamp;
            public ZDOID Key;
            public int Index;
        }

        public VisitedSet(int capacity) => Release(capacity);

        // Discards the table instead of clearing it.
        public void Release(int capacity)
        {
            // Rounds up to a power of two, at least 16, because probing wraps with a mask: 1000
            // becomes 1024.
            int cap = 16;
            while (cap < capacity && cap < MaxSlots) cap <<= 1;
            Allocate(cap);
        }

        public void Clear()
        {
            _count = 0;
            // Slots are wiped only when the stamp wraps to zero, after which it restarts at 1;
            // zeroed slots carry stamp 0 and so never look live.
            unchecked { if (++_stamp == 0) { for (int i = 0; i < _segs.Length; i++) System.Array.Clear(_segs[i], 0, _segs[i].Length); _stamp = 1; } }
        }

        public void EnsureCapacity(int expected)
        {
            // Reallocating drops every entry already added, so this belongs at the start of a run.
            // For 100000 expected, want is 134357 and a 65536-slot table doubles to 262144.
            long want = (long)expected * 4 / 3 + 1024;   // load factor 0.75
            if (want <= _mask + 1) return;
            long cap = _mask + 1;
            while (cap < want && cap < MaxSlots) cap <<= 1;
            Allocate((int)cap);
        }

        public bool Add(ZDOID uid, int index)
        {
            uint stamp = _stamp;
            int mask = _mask;
            // Probes linearly from the hash; an empty slot takes the new key, while a matching key
            // returns false and keeps the index stored first.
            for (int i = Hash(uid) & mask; ; i = (i + 1) & mask)
            {
                var seg = _segs[i >> SegShift];
                int s = i & SegMask;
                if (seg[s].Stamp != stamp) { seg[s].Stamp = stamp; seg[s].Key = uid; seg[s].Index = index; if (++_count >= _growAt) Grow(); return true; }
                if (seg[s].Key == uid) return false;
            }
        }

        public bool TryGetIndex(ZDOID uid, out int index)
        {
            uint stamp = _stamp;
            int mask = _mask;
            for (int i = Hash(uid) & mask; ; i = (i + 1) & mask)
            {
                var seg = _segs[i >> SegShift];
                int s = i & SegMask;
                // Reaching an empty slot ends the search, which holds because entries are never
                // removed, so probe chains are never broken.
                if (seg[s].Stamp != stamp) { index = -1; return false; }
                if (seg[s].Key == uid) { index = seg[s].Index; return true; }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int Hash(ZDOID uid) => ZdoIdComparer.Hash(uid);

        private void Allocate(int cap)
        {
            if (cap <= SegSlots)
            {
                    _segs = new Slot[1][];
                    _segs[0] = new Slot[cap];
            }
            else
            {
                // Above one segment the capacity is a power of two of at least 2^23, so it divides
                // into whole segments.
                _segs = new Slot[cap / SegSlots][];
                for (int i = 0; i < _segs.Length; i++) _segs[i] = new Slot[SegSlots];
            }
            _mask = cap - 1;
            // Grows at three-quarters full: a 65536-slot table grows when its 49152nd key is
            // added.
            _growAt = cap - (cap >> 2);   // 0.75
            _count = 0;
            _stamp = 1;
        }

        private void Grow()
        {
            int oldCap = _mask + 1;
            if (oldCap >= MaxSlots) return;
            var oldSegs = _segs;
            uint stamp = _stamp;
            Allocate(oldCap << 1);
            // Allocate restarts the stamp at 1, so the live stamp is put back; the fresh arrays
            // are zeroed and read as empty under any nonzero stamp.
            _stamp = stamp;
            int mask = _mask;
            var segs = _segs;
            var count = 0;
            for (int s = 0; s < oldSegs.Length; s++)
            {
                var seg = oldSegs[s];
                for (int j = 0; j < seg.Length; j++)
                {
                    if (seg[j].Stamp != stamp) continue;
                    ZDOID key = seg[j].Key;
                    int i = Hash(key) & mask;
                    while (segs[i >> SegShift][i & SegMask].Stamp == stamp) i = (i + 1) & mask;
                    var dest = segs[i >> SegShift];
                    int di = i & SegMask;
                    dest[di].Stamp = stamp; dest[di].Key = key; dest[di].Index = seg[j].Index;
                    count++;
                }
            }
            _count = count;
        }
    }
}
