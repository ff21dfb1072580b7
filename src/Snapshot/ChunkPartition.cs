/*
 * Computes, at each save, how world objects group into chunk files and which of those files must
 * be written. Partition counts objects per finest cell from the per-sector lists, and Coarsen then
 * folds 2x2 blocks up three levels, zeroing the fine cells it absorbs so each object is counted at
 * one level. Select picks chunks that are dirty or missing from the save mapping. Compute must run
 * before the lookups: TryGetChunk reads its static arrays, and TryGetNewChunk builds one recount
 * per Compute and throws if the partition moved.
 */
using System.Collections.Generic;
using static ZoneSystem;

namespace AsyncSave.Snapshot
{
    /// <summary>
    /// Works out the world save's chunk partition from per-sector object counts and
    /// selects the chunks that have to be written.
    ///
    /// The finest level counts the objects of each 8x8-zone cell. Each coarser level
    /// takes over four cells of the level below when their combined count is below the
    /// per-chunk limit and the mapping holds no objects for them; otherwise the cell is
    /// marked as blocked.
    /// </summary>
    internal static class ChunkPartition
    {
        // Four fixed levels, statically sized: level 0 is a 64x64 grid of 8x8-zone cells.
        private static readonly int[] s_count0 = new int[64 * 64]; // 8x8 zones per cell
        private static readonly int[] s_count1 = new int[32 * 32]; // 16x16
        private static readonly int[] s_count2 = new int[16 * 16]; // 32x32
        private static readonly int[] s_count3 = new int[8 * 8];   // 64x64

        // A recount, built on the first TryGetNewChunk call after Compute.
        private static readonly int[] s_new0 = new int[64 * 64];
        private static readonly int[] s_new1 = new int[32 * 32];
        private static readonly int[] s_new2 = new int[16 * 16];
        private static readonly int[] s_new3 = new int[8 * 8];
        private static bool s_recounted;

        private const int MaxZdosPerBiggerChunk = 100000;

        // Marks a coarse cell that must not take over its four finer cells.
        private const int Blocked = -100000000;

        /// <summary>
        /// Clears selected and refills the shared static arrays, so a second Compute replaces what
        /// TryGetChunk reads; selected is filled from the finest level to the coarsest.
        /// </summary>
        public static void Compute(ZDOMan zdoMan, List<ChunkIndex> selected,
                                   out int totalChunkFiles, out int selectedZdoCount)
        {
            selected.Clear();
            s_recounted = false;
            int[] counts0 = s_count0, counts1 = s_count1, counts2 = s_count2, counts3 = s_count3;
            Partition(zdoMan, counts0, counts1, counts2, counts3);

            // Only positive cells count, so Blocked cells and fine cells emptied by a takeover
            // produce no file; a level-0 block folded into level 1 counts once, at level 1.
            totalChunkFiles = NonEmpty(counts0) + NonEmpty(counts1) + NonEmpty(counts2) + NonEmpty(counts3);

            // Only the None set of m_dirtyChunks is consulted.
            var dirty = zdoMan.m_dirtyChunks[(int)ZDOMan.SaveState.None];
            var mapping = zdoMan.m_chunkSaveMapping;

            long count = 0;
            count += Select(64, 0, counts0, dirty, mapping, selected);
            count += Select(32, 1, counts1, dirty, mapping, selected);
            count += Select(16, 2, counts2, dirty, mapping, selected);
            count += Select(8, 3, counts3, dirty, mapping, selected);

            // The levels are summed in a long and clamped, since four int totals can add past
            // int.MaxValue.
            selectedZdoCount = count > int.MaxValue ? int.MaxValue : (int)count;
        }

        /// <summary>
        /// Rebuilds all four arrays from zero. Level 0 walks 512x512 sectors in 8x8 blocks, row by
        /// row, so sectors x 16..23, y 8..15 fill index 1*64 + 2 = 66.
        /// </summary>
        private static void Partition(ZDOMan zdoMan, int[] count0, int[] count1, int[] count2, int[] count3)
        {
            var bySector = zdoMan.m_objectsBySector;
            System.Array.Clear(count0, 0, count0.Length);
            System.Array.Clear(count1, 0, count1.Length);
            System.Array.Clear(count2, 0, count2.Length);
            System.Array.Clear(count3, 0, count3.Length);

            int cell = 0;
            for (uint y = 0; y < 512u; y += 8)
            {
                for (uint x = 0; x < 512u; x += 8)
                {
                    int count = 0;
                    for (uint sy = 0; sy < 8; sy++)
                    {
                        for (uint sx = 0; sx < 8; sx++)
                        {
                            var sector = IndicesToIndex(x + sx, y + sy);
                            var list = bySector[(int)sector.Sector];
                            if (list != null) count += list.Count;
                        }
                    }

                    count0[cell] = count;
                    cell++;
                }
            }

            // Each level is built only after the one below is final, so takeovers can cascade: a
            // block folded into level 1 can be folded again into level 2.
            Coarsen(zdoMan, 64, chunkSize: 1, count0, count1);
            Coarsen(zdoMan, 32, chunkSize: 2, count1, count2);
            Coarsen(zdoMan, 16, chunkSize: 3, count2, count3);
        }

        // Looks up the chunk that holds the given finest chunk in the counts of the last Compute.
        public static bool TryGetChunk(ChunkIndex finest, out ChunkIndex chunk)
        {
            return Find(finest, s_count0, s_count1, s_count2, s_count3, out chunk);
        }

        // Looks up the chunk in a recount of the world, built once per Compute.
        public static bool TryGetNewChunk(ZDOMan zdoMan, ChunkIndex finest, out ChunkIndex chunk)
        {
            // The recount reuses Partition, so it includes objects created since Compute; only
            // Compute resets the flag.
            if (!s_recounted)
            {
                Partition(zdoMan, s_new0, s_new1, s_new2, s_new3);
                s_recounted = true;
            }

            if (!Find(finest, s_new0, s_new1, s_new2, s_new3, out chunk))
            {
                return false;
            }

            // If the recounted chunk's span was already populated in the original counts,
            // the partition changed under a hook: refuse rather than write a file whose
            // index disagrees with the mapping.
            int span = 1 << chunk.m_chunkSize;
            // Chunk holds x in its low 8 bits and y above, in finest-cell units; span is the
            // chunk's width in finest cells, for example 4 when m_chunkSize is 2.
            int cx0 = (int)(chunk.Chunk & 0xFF);
            int cy0 = (int)(chunk.Chunk >> 8);
            if (AnyIn(s_count0, 0, cx0, cy0, span) ||
                AnyIn(s_count1, 1, cx0, cy0, span) ||
                AnyIn(s_count2, 2, cx0, cy0, span) ||
                AnyIn(s_count3, 3, cx0, cy0, span))
            {
                throw new HookChangedSaveException(
                    "another mod's PrepareSave hook created objects that change how the world is divided into save chunks");
            }
            return true;
        }

        // Finest size first: the first level with objects at the chunk's slot owns it.
        private static bool Find(ChunkIndex finest, int[] count0, int[] count1, int[] count2, int[] count3,
                                 out ChunkIndex chunk)
        {
            for (byte chunkSize = 0; chunkSize <= 3; chunkSize++)
            {
                chunk = ChunkIndexFromIndexAndSize(finest, chunkSize);
                int[] counts = chunkSize == 2 ? count2
                             : chunkSize == 1 ? count1
                             : chunkSize == 0 ? count0
                             : count3;
                if (counts[SlotOf(chunk)] > 0)
                {
                    return true;
                }
            }
            // Reached when no level has a positive count at the slot, which covers both empty and
            // Blocked cells.
            chunk = default;
            return false;
        }

        // The slot of a chunk in its level's count array.
        internal static int SlotOf(ChunkIndex chunk)
        {
            // Divides the finest coordinates by the chunk's span and lays them out row-major at
            // the level's width; m_chunkSize 1 at x 6, y 10 gives (10/2)*32 + 6/2 = 163.
            int size = 1 << chunk.m_chunkSize;
            int width = 64 >> chunk.m_chunkSize;
            return ((int)(chunk.Chunk >> 8) / size) * width + (int)(chunk.Chunk & 0xFF) / size;
        }

        /// <summary>
        /// Visits every cell of one level that overlaps the span-wide square at (x0, y0), in finest
        /// units; span 2 at (6, 10) touches four cells at level 0 but only cell 2*16 + 1 at level
        /// 2.
        /// </summary>
        private static bool AnyIn(int[] counts, int size, int x0, int y0, int span)
        {
            int chunkSize = 1 << size;                 // finest cells per chunk at this level
            int width = 64 >> size;                    // chunks across at this level
            for (int y = y0 / chunkSize; y <= (y0 + span - 1) / chunkSize; y++)
            {
                for (int x = x0 / chunkSize; x <= (x0 + span - 1) / chunkSize; x++)
                {
                    if (counts[y * width + x] > 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Derives one level's counts from the level below: a coarse cell takes over its
        /// four fine cells when their total is positive and below the per-chunk limit and
        /// the mapping holds no objects for them; otherwise it is marked as blocked.
        /// </summary>
        private static void Coarsen(ZDOMan zdoMan, uint size, byte chunkSize, int[] fine, int[] coarse)
        {
            // fineSize is the fine level used for mapping queries, and width is how many finest
            // cells one fine cell spans; it is 2 when level 2 is built from level 1.
            byte fineSize = (byte)(chunkSize - 1);
            uint width = 64u / size;
            int j = 0;

            // Coarse cells whose fine cells already hold mapped objects stay blocked.
            var mapping = zdoMan.m_chunkSaveMapping;
            // The positions are converted to finest units (x * width) for GetNumZDOs. With a null
            // mapping nothing is blocked here, and every coarse cell starts at zero from
            // Partition's clear.
            if (mapping != null)
            {
                for (uint y = 0; y < size; y += 2)
                {
                    for (uint x = 0; x < size; x += 2)
                    {
                        uint x0 = x * width;
                        uint y0 = y * width;
                        long largeCount =
                            mapping.GetNumZDOs(x0, y0, fineSize) +
                            mapping.GetNumZDOs(x0 + width, y0, fineSize) +
                            mapping.GetNumZDOs(x0, y0 + width, fineSize) +
                            mapping.GetNumZDOs(x0 + width, y0 + width, fineSize);
                        if (largeCount > 0) coarse[j] = Blocked;
                        j++;
                    }
                }
            }

            j = 0;
            for (uint x = 0; x < size; x += 2)
            {
                uint i = x * size;
                for (uint y = 0; y < size; y += 2)
                {
                    if (coarse[j] >= 0)
                    {
                        // Sums the fine cell at i + y, the next index, and the same pair one row
                        // (size) later; size 64, x 2, y 4 sums indices 132, 133, 196 and 197.
                        int total = fine[i + y] + fine[1 + i + y] + fine[size + i + y] + fine[size + 1 + i + y];
                        // A takeover moves the total up a level and zeroes the four fine cells.
                        // Any other outcome leaves a negative Blocked value, which NonEmpty,
                        // Select and Find never treat as a file.
                        if (total > 0 && total < MaxZdosPerBiggerChunk)
                        {
                            coarse[j] = total;
                            fine[i + y] = 0;
                            fine[i + y + 1] = 0;
                            fine[i + size + y] = 0;
                            fine[i + size + y + 1] = 0;
                        }
                        else coarse[j] = Blocked;
                    }
                    j++;
                }
            }
        }

        /// <summary>
        /// Walks one level row-major: index j becomes column j % size and row j / size, scaled to
        /// finest units by width. Level 1 at j 163 gives x 6, y 10, the inverse of SlotOf.
        /// </summary>
        private static long Select(
            int size, byte chunkSize, int[] counts,
            HashSet<ChunkIndex> dirty, ChunkSaveMapping mapping, List<ChunkIndex> selected)
        {
            int width = 64 / size;
            long count = 0;
            for (int j = 0; j < counts.Length; j++)
            {
                if (counts[j] <= 0) continue;

                uint x = (uint)(j % size * width);
                uint y = (uint)(j / size * width);

                var index = ZoneSystem.ChunkIndexFromXY(x, y, chunkSize);
                // A chunk file is written when it is dirty or when its save index
                // is missing from the mapping.
                if (!dirty.Contains(index) && mapping != null && mapping.Chunks.ContainsKey(index)) continue;

                // With a null mapping every positive chunk is selected; the count added is this
                // level's count for the chunk.
                selected.Add(index);
                count += counts[j];
            }
            return count;
        }

        /// <summary>
        /// Counts only strictly positive entries, so zeros and Blocked are skipped.
        /// </summary>
        private static int NonEmpty(int[] counts)
        {
            int count = 0;
            for (int j = 0; j < counts.Length; j++) if (counts[j] > 0) count++;
            return count;
        }

        /// <summary>Zone rectangle (x0, y0, span) covered by the given chunk index.</summary>
        public static void ZoneBounds(ZoneSystem.ChunkIndex index, out int x0, out int y0, out int span)
        {
            // span is 8 zones times 2^m_chunkSize, so 64 zones at m_chunkSize 3; x0 and y0 come
            // directly from GetZoneFromChunk.
            var zone = ZoneSystem.GetZoneFromChunk(index);
            x0 = zone.Item1;
            y0 = zone.Item2;
            span = 8 * (1 << index.m_chunkSize);
        }
    }
}
