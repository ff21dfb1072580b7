/*
 * Holds every buffer and counter one world-save snapshot run fills, kept static so arrays, lists
 * and sets are reused from save to save. A run starts with ResetForNewSnapshot, then lays entries
 * into Entries chunk by chunk. BeginChunk records where a chunk's entries start, entries are
 * appended while EntryCount advances, and EndChunk closes the range. SelectedSlot and SlotForChunk
 * map world positions back to those ranges, and SlotsInVanillaOrder gives the order in which
 * chunks are written. ReleasePools shrinks everything back to the seed sizes.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using AsyncSave.Util;
using HarmonyLib;

namespace AsyncSave.Snapshot
{
    // Mutable state for the current producer run.
    internal static class SnapshotState
    {
        private const int SeedBufferBytes = 4 * 1024 * 1024;
        private const int SeedEntries = 65536;
        private const int SeedVisited = 65536;
        private const int SeedChunks = 256;

        public static readonly SnapshotBuffer Buffer = new SnapshotBuffer(SeedBufferBytes);
        /// <summary>
        /// Only the first EntryCount elements belong to the current run; elements past that are
        /// left over from earlier runs and are not cleared.
        /// </summary>
        public static SnapshotEntry[] Entries = new SnapshotEntry[SeedEntries];
        public static int EntryCount;

        // One block per chunk that has at least one ZDO for this save, in the order the
        // chunks were first touched (iteration order). Chunks with no ZDOs are not here;
        // the writer's empty path covers them.
        public static ChunkRange[] ChunkRanges = new ChunkRange[SeedChunks];
        public static int ChunkCount;

        /// <summary>
        /// -1 means no portal chunk has been begun in this run; otherwise it is the ChunkRanges
        /// slot that SlotsInVanillaOrder puts last.
        /// </summary>
        public static int PortalSlot = -1;
        /// <summary>
        /// Maps a chunk index to its slot in ChunkRanges; BeginChunk writes it, and a second
        /// BeginChunk for the same index replaces the earlier slot.
        /// </summary>
        public static readonly Dictionary<ZoneSystem.ChunkIndex, int> SelectedSlot =
            new Dictionary<ZoneSystem.ChunkIndex, int>();

        /// <summary>
        /// Each element packs a chunk slot in the high 32 bits and an entry index in the low 32, as
        /// built by AddOverflow.
        /// </summary>
        public static readonly List<long> Overflow = new List<long>(256);

        public static readonly List<ZDOID> PendingAdds = new List<ZDOID>(1024);
        public static readonly HashSet<ZDOID> PendingRemoves = new HashSet<ZDOID>(ZdoIdComparer.Instance);
        public static readonly HashSet<ZDOID> PendingDirty = new HashSet<ZDOID>(ZdoIdComparer.Instance);
        public static readonly VisitedSet Visited = new VisitedSet(SeedVisited);

        public static readonly List<ZDO> SectorScratch = new List<ZDO>(4096);
        public static readonly List<ZDOID> DirtyScratch = new List<ZDOID>(1024);
        public static readonly List<ZoneSystem.ChunkIndex> Selected = new List<ZoneSystem.ChunkIndex>(256);

        public static int TotalChunkFiles;
        /// <summary>
        /// Reusable sort buffers for SlotsInVanillaOrder; they grow to twice ChunkCount when too
        /// small and are never shrunk.
        /// </summary>
        private static int[] _vanillaOrder = new int[64];
        private static long[] _orderKeys = new long[64];

        // The producer publishes this reference before its coroutine is ever resumed, and
        // SaveWorldThreadPatch's Prefix waits on it first thing. On the very first save nothing
        // has been published yet, so it must already be a finished task - otherwise the save
        // thread would wait forever for a snapshot that never runs.
        public static TaskCompletionSource<bool> Task = CompletedSource();

        // True for the whole span a snapshot exists, from SnapshotCoroutine.Start (which starts
        // serializing) to the end of its Run. It is the only thing keeping ZNet.Save(false) out
        // of PrepareSave() on the main thread while the snapshot is filled over frames. Reset by
        // EVERY exit path of ZNet.Save, not just the happy one - see ZNetPatches for why that
        // matters.
        public static volatile bool InProgress;

        // True only after Run has assigned everything SaveChunksPatch writes.
        // The flag-off path never reaches the end of Run, so the pending sets that
        // accumulate during those frames are simply discarded by ResetForNewSnapshot(); they
        // must not be replayed against the old world state.
        public static volatile bool ReadyForWrite;

        public static float BytesPerZdoEma = 48f; // seeded; converges within a few saves

        public static void RecordBytesPerZdo(long bytes, int count)
        {
            // A save with no ZDOs has no per-ZDO size, so the average is left as it is.
            if (count <= 0) return;
            float sample = (float)((double)bytes / count);
            // Each save moves the average halfway toward its own sample: from 48, a save at 64
            // bytes per ZDO gives 56, and a second one gives 60.
            BytesPerZdoEma += (sample - BytesPerZdoEma) * 0.5f;
        }

        private static TaskCompletionSource<bool> CompletedSource()
        {
            // The source already holds its result, so anything waiting on its Task returns at
            // once.
            var source = new TaskCompletionSource<bool>();
            source.SetResult(true);
            return source;
        }

        public static void SignalNoSnapshot()
        {
            Task = CompletedSource();
        }

        public static void ResetForNewSnapshot()
        {
            // Only counts and collections are emptied; the arrays keep their capacity, and
            // ChunkRanges needs no wipe because BeginChunk rewrites every field of each slot it
            // hands out.
            ReadyForWrite = false;
            ZoneSnapshot.Reset();
            Buffer.Reset();
            EntryCount = 0;
            ChunkCount = 0;
            PortalSlot = -1;
            TotalChunkFiles = 0;
            SelectedSlot.Clear();
            Overflow.Clear();
            Selected.Clear();
            PendingAdds.Clear();
            PendingRemoves.Clear();
            PendingDirty.Clear();
            Visited.Clear();
            SectorScratch.Clear();
            DirtyScratch.Clear();
        }

        // Returns the memory snapshots hold - including whatever PrepareSave left on the world -
        // so that idling after the last save costs a few hundred KB instead of the high-water
        // mark of every ZDO backup the session has ever taken.
        public static void ReleasePools()
        {
            // Entries and ChunkRanges are replaced with fresh seed-sized arrays so the large ones
            // can be collected, while the lists give back capacity through TrimExcess.
            Buffer.Release(SeedBufferBytes);
            Entries = new SnapshotEntry[SeedEntries];
            EntryCount = 0;
            ChunkRanges = new ChunkRange[SeedChunks];
            ChunkCount = 0;
            PortalSlot = -1;
            Visited.Release(SeedVisited);
            ZoneSnapshot.ReleasePools();
            PreparedSave.Release();
            SelectedSlot.Clear();
            Overflow.Clear(); Overflow.TrimExcess();
            Selected.Clear(); Selected.TrimExcess();
            PendingAdds.Clear(); PendingAdds.TrimExcess();
            PendingRemoves.Clear();
            PendingDirty.Clear();
            SectorScratch.Clear(); SectorScratch.TrimExcess();
            DirtyScratch.Clear(); DirtyScratch.TrimExcess();
        }

        // Reserving up front means a growth step never momentarily holds two large arrays
        // alongside everything else.
        public static void EnsureEntryCapacity(int expected)
        {
            // The old array is replaced without copying, so this only makes sense before the run
            // adds entries; a request above MaxEntries gets exactly MaxEntries.
            if (expected <= Entries.Length) return;
            Entries = new SnapshotEntry[expected > MaxEntries ? MaxEntries : expected];
        }

        private const int MaxEntries = 89478485;

        public static SnapshotEntry[] GrowEntries(int count)
        {
            // Grows by half plus 1024, computed in long so it cannot overflow int, then capped at
            // MaxEntries: 65536 becomes 99328. If even the capped size cannot hold count, the run
            // stops with an error, and otherwise the first count entries are copied and the new
            // array returned for the caller to keep writing into.
            long next = (long)Entries.Length + (Entries.Length >> 1) + 1024;
            if (next > MaxEntries) next = MaxEntries;
            if (next <= count)
            {
                throw new System.InvalidOperationException(
                    "AsyncSave: the snapshot needs more than " + MaxEntries + " ZDO entries, which is as " +
                    "many as one array can hold. Set 'World save' to false to use the vanilla save.");
            }
            var grown = new SnapshotEntry[next];
            System.Array.Copy(Entries, grown, count);
            Entries = grown;
            return grown;
        }

        public static int BeginChunk(ZoneSystem.ChunkIndex index)
        {
            if (ChunkCount == ChunkRanges.Length)
            {
                var larger = new ChunkRange[ChunkRanges.Length * 2];
                System.Array.Copy(ChunkRanges, larger, ChunkCount);
                ChunkRanges = larger;
            }
            var slot = ChunkCount++;
            ChunkRanges[slot].Index = index;
            // The chunk owns every entry appended from here until EndChunk, so entries of
            // different chunks must not interleave.
            ChunkRanges[slot].Start = EntryCount;
            ChunkRanges[slot].Count = 0;
            // Override fields are cleared because slots are reused from earlier runs.
            ChunkRanges[slot].Override = null;
            ChunkRanges[slot].OverrideCount = 0;
            SelectedSlot[index] = slot;
            return slot;
        }

        public static int BeginPortalChunk()
        {
            PortalSlot = BeginChunk(ZoneSystem.ChunkPortal);
            return PortalSlot;
        }

        // Slot indices into ChunkRanges, sorted by chunk size and then by partition slot.
        // The portal chunk always comes last.
        public static int[] SlotsInVanillaOrder()
        {
            // The returned array can be longer than ChunkCount; only its first ChunkCount elements
            // are meaningful.
            if (_vanillaOrder.Length < ChunkCount)
            {
                _vanillaOrder = new int[ChunkCount * 2];
                _orderKeys = new long[ChunkCount * 2];
            }
            for (int i = 0; i < ChunkCount; i++)
            {
                var index = ChunkRanges[i].Index;
                // The key holds chunk size in the high 32 bits and the partition slot in the low
                // 32, so sorting orders by size first and then by slot; the portal's long.MaxValue
                // sorts it after the rest.
                _orderKeys[i] = i == PortalSlot
                    ? long.MaxValue
                    : (long)(((ulong)index.m_chunkSize << 32) | (uint)ChunkPartition.SlotOf(index));
                _vanillaOrder[i] = i;
            }
            System.Array.Sort(_orderKeys, _vanillaOrder, 0, ChunkCount);
            return _vanillaOrder;
        }

        public static void EndChunk(int slot)
        {
            ChunkRanges[slot].Count = EntryCount - ChunkRanges[slot].Start;

            // ListChunk needs the finished range, so the chunk's clone list is composed here, as
            // the chunk closes. Enabled is false unless another mod hooks PrepareSave, so a save
            // without such hooks is unaffected.
            if (PreparedSave.Enabled) PreparedSave.ListChunk(slot);
        }

        public static void AddOverflow(int slot, int entryIndex)
        {
            // The uint cast stops the entry index from sign-extending over the slot bits.
            Overflow.Add(((long)slot << 32) | (uint)entryIndex);
        }

        public static int SlotForSector(ZoneSystem.SectorIndex sectorIndex)
        {
            return SlotForChunk(ZoneSystem.GetZonesChunk(sectorIndex));
        }

        // A chunk that was not selected at its own size falls back to the same index at
        // each larger chunk size.
        public static int SlotForChunk(ZoneSystem.ChunkIndex index)
        {
            int slot;
            if (SelectedSlot.TryGetValue(index, out slot)) return slot;
            for (byte size = 1; size <= 3; size++)
            {
                var larger = ZoneSystem.ChunkIndexFromIndexAndSize(index, size);
                if (SelectedSlot.TryGetValue(larger, out slot)) return slot;
            }
            // -1 when neither the chunk nor any of its larger sizes was selected in this run.
            return -1;
        }

    }
}
