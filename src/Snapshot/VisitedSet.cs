using System.Runtime.CompilerServices;

namespace AsyncSave.Snapshot;

/// <summary>
/// Open-addressing hash set of <see cref="ZDOID"/>, built for paths that only add and test membership.
/// </summary>
/// <remarks>
/// Differences from <c>System.Collections.Generic.HashSet&lt;ZDOID&gt;</c>:
///  * no node allocation per insert (slots live in flat arrays),
///  * no <c>Remove</c> and no iteration,
///  * <b>reusable storage</b>: <see cref="Clear"/> is a stamp increment, so one set can
///    be reused across calls.
///  * <b>fused lookup-or-insert</b>: <see cref="Add"/> tells insert from duplicate and
///    <see cref="TryGetIndex"/> carries the stored value, so a lookup is one probe.
///
/// Each slot stores its key beside the value, since the slot index cannot be decoded back to a uid.
/// </remarks>
internal sealed class VisitedSet
{
    public VisitedSet(int capacity)
    {
        Release(capacity);
    }

    /// <summary>
    /// Re-allocate at a (possibly different) capacity.
    /// </summary>
    public void Release(int capacity)
    {
        var cap = 16;
        while (cap < capacity && cap < MaxSlots)
            cap <<= 1;
        Allocate(cap);
    }
    private struct Slot
    {
        public uint Stamp;
        public ZDOID Key;
        public int Index;
    }

    /// <summary>
    /// Above one segment's worth of slots, the probe array is split into fixed-size segments of 4M slots.
    /// </summary>
    private const int SegShift = 22;
    private const int SegSlots = 1 << SegShift;
    private const int SegMask = SegSlots - 1;

    /// <summary>
    /// Hard cap on capacity.
    /// </summary>
    private const int MaxSlots = 1 << 30;

    private Slot[][] _segs;

    /// <summary>Capacity - 1. Capacity is always a power of two, so P % capacity == P &amp; _mask.</summary>
    private int _mask;

    private int _count;

    /// <summary>Grow when _count reaches this, i.e. at 75% load.</summary>
    private int _growAt;

    /// <summary>Current generation. Never zero, so a fresh slot (stamp 0) reads as empty.</summary>
    private uint _stamp;

    /// <summary>Distinct uids present. 0 after a fresh construction or <see cref="Clear"/>.</summary>
    public int Count => _count;

    /// <summary>Slot count, a power of two.</summary>
    public int Capacity => _mask + 1;

    public void Clear()
    {
        _count = 0;
        if (++_stamp == 0)
        {
            // 32-bit wrap: every stamp would then collide with a stale slot, so pay for a real clear - once every 4.29G passes.
            for (int seg = 0; seg < _segs.Length; seg++)
                System.Array.Clear(_segs[seg], 0, _segs[seg].Length);
            _stamp = 1;
        }
    }

    /// <summary>
    /// Allocate enough slots for <paramref name="expected"/> entries at the 75% load factor <see cref="Add"/> maintains,
    /// so a set keeps its size instead of rediscovering it via <see cref="Grow"/>.
    /// </summary>
    public void EnsureCapacity(int expected)
    {
        long need = (long)expected * 4 / 3 + 1024;   // entries at 75%, plus headroom
        if (need <= _mask + 1)
            return;
        long cap = _mask + 1;
        while (cap < need && cap < MaxSlots)
            cap <<= 1;
        Allocate((int)cap);
    }

    /// <summary>
    /// Add the uid with the index to store for it if it is new.
    /// </summary>
    /// <returns>True if the uid was added, false if it was already present.</returns>
    public bool Add(ZDOID uid, int index)
    {
        uint stamp = _stamp;

        // ZdoIdComparer.Hash rather than the default struct hash.
        int pos = Hash(uid) & _mask;
        while (true)
        {
            Slot[] seg = _segs[pos >> SegShift];
            int local = pos & SegMask;

            // Compare stamps before keys: a stale slot is free and needs no key compare.
            if (seg[local].Stamp != stamp)
            {
                seg[local].Stamp = stamp;
                seg[local].Key = uid;
                seg[local].Index = index;
                if (++_count >= _growAt)
                    Grow();
                return true;
            }
            if (seg[local].Key == uid)
                return false;
            pos = (pos + 1) & _mask;
        }
    }

    /// <summary>
    /// Look the uid up, returning the index recorded by <see cref="Add"/> in the same pass.
    /// </summary>
    /// <remarks>
    /// The value shares the slot with the key, so membership test and index lookup are one probe.
    /// </remarks>
    public bool TryGetIndex(ZDOID uid, out int index)
    {
        uint stamp = _stamp;
        int pos = Hash(uid) & _mask;   // see Add
        while (true)
        {
            Slot[] seg = _segs[pos >> SegShift];
            int local = pos & SegMask;
            if (seg[local].Stamp != stamp)
            {
                index = -1;
                return false;
            }
            if (seg[local].Key == uid)
            {
                index = seg[local].Index;
                return true;
            }
            pos = (pos + 1) & _mask;
        }
    }

    /// <summary>
    /// Hash of a uid; calls <see cref="ZdoIdComparer.Hash"/> directly.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Hash(ZDOID uid) => ZdoIdComparer.Hash(uid);

    private void Allocate(int cap)
    {
        if (cap <= SegSlots)
        {
            // One segment sized to the capacity.
            _segs = new Slot[1][];
            _segs[0] = new Slot[cap];
        }
        else
        {
            _segs = new Slot[cap >> SegShift][];
            for (int i = 0; i < _segs.Length; i++)
                _segs[i] = new Slot[SegSlots];
        }
        _mask = cap - 1;
        _growAt = cap - (cap >> 2);   // cap * 3 / 4
        _count = 0;
        _stamp = 1;
    }

    private void Grow()
    {
        int oldCap = _mask + 1;
        if (oldCap >= MaxSlots)
            return;
        var oldSegs = _segs;
        uint oldStamp = _stamp;

        Allocate(oldCap << 1);
        _stamp = oldStamp;

        // Reinsert every live slot under the new mask.
        int oldMask = _mask;
        var segs = _segs;
        int n = 0;
        for (int oldSeg = 0; oldSeg < oldSegs.Length; oldSeg++)
        {
            var osl = oldSegs[oldSeg];
            for (int operand = 0; operand < osl.Length; operand++)
            {
                if (osl[operand].Stamp != oldStamp)
                    continue;
                var uid = osl[operand].Key;
                int pos = Hash(uid) & oldMask;
                while (segs[pos >> SegShift][pos & SegMask].Stamp == oldStamp)
                    pos = (pos + 1) & oldMask;
                var seg = segs[pos >> SegShift];
                int local = pos & SegMask;
                seg[local].Stamp = oldStamp;
                seg[local].Key = uid;
                seg[local].Index = osl[operand].Index;
                n++;
            }
        }
        _count = n;
    }
}
