/*
 * Chooses which zone chunks a save writes. Compute counts the ZDOs of each 8x8-sector chunk over
 * the 512x512 sector grid into a 64x64 array. Three Coarsen passes then merge 2x2 groups into
 * 32x32, 16x16 and 8x8 grids. A merge moves the counts up and zeroes the children, so every ZDO is
 * counted at exactly one level. Select then adds the non-empty chunks of each level that are dirty
 * or have no saved mapping. The four static count arrays are shared and are cleared at the start
 * of each Compute.
 */
using System;
using System.Collections.Generic;
using static ZoneSystem;

namespace AsyncSave.Snapshot
{
    /// <summary>
    /// Picks the zone chunks a save writes and merges groups of four chunks into one bigger
    /// chunk where their combined ZDO count stays below the limit.
    /// </summary>
    internal static class ChunkPartition
    {
        /// <summary>
        /// The limit is exclusive: a merged group must total fewer than 100000 ZDOs.
        /// </summary>
        private const int MaxZdosPerBiggerChunk = 100000;
        /// <summary>
        /// The value is large and negative, so a sum that includes it stays negative. Four children
        /// of at most 99999 each still total about -9.97e7. A blocked chunk therefore also blocks
        /// its parent in the next pass, and NonEmpty and Select ignore it.
        /// </summary>
        private const int Blocked = -100000000;

        public static void Compute(ZDOMan zdoMan, List<ChunkIndex> selected,
            out int totalChunkFiles, out int selectedZdoCount)
        {
            selected.Clear();
            List<ZDO>[] sectors = zdoMan.m_objectsBySector;
            int[] count0 = s_count0;
            int[] count1 = s_count1;
            int[] count2 = s_count2;
            int[] count3 = s_count3;
            Array.Clear(count0, 0, count0.Length);
            Array.Clear(count1, 0, count1.Length);
            Array.Clear(count2, 0, count2.Length);
            Array.Clear(count3, 0, count3.Length);

            int i = 0;
            // Stepping 8 at a time over 512 gives 64 chunks per axis, which is 4096 counts in
            // count0.
            for (uint x = 0; x < 512; x += 8)
            {
                for (uint y = 0; y < 512; y += 8)
                {
                    int total = 0;
                    for (uint dx = 0; dx < 8; dx++)
                    {
                        for (uint dy = 0; dy < 8; dy++)
                        {
                            var list = sectors[IndicesToIndex(y + dy, x + dx).Sector];
                            if (list != null) { total += list.Count; }
                        }
                    }
                    count0[i] = total;
                    i++;
                }
            }

            Coarsen(zdoMan, 64, 1, count0, count1);
            Coarsen(zdoMan, 32, 2, count1, count2);
            Coarsen(zdoMan, 16, 3, count2, count3);

            // This counts every chunk that holds ZDOs after merging, at all four levels, whether
            // or not it is selected.
            totalChunkFiles = NonEmpty(count0) + NonEmpty(count1)
                            + NonEmpty(count2) + NonEmpty(count3);

            HashSet<ChunkIndex> dirty = zdoMan.m_dirtyChunks[(int)ZDOMan.SaveState.None];
            ChunkSaveMapping mapping = zdoMan.m_chunkSaveMapping;
            long zdos = 0;
            zdos += Select(64, 0, count0, dirty, mapping, selected);
            zdos += Select(32, 1, count1, dirty, mapping, selected);
            zdos += Select(16, 2, count2, dirty, mapping, selected);
            zdos += Select(8, 3, count3, dirty, mapping, selected);
            // The total is clamped so that a long sum above int.MaxValue does not wrap to a
            // negative value.
            selectedZdoCount = zdos > int.MaxValue ? int.MaxValue : (int)zdos;
        }

        /// <summary>
        /// One step of the merge: each 2x2 group of fine chunks becomes one coarse chunk, unless
        /// the saved mapping already holds ZDOs for those chunks at the finer level, the group
        /// is empty, or reaches MaxZdosPerBiggerChunk.
        /// </summary>
        private static void Coarsen(ZDOMan zdoMan, uint size, byte chunkSize,
            int[] fine, int[] coarse)
        {
            byte bigger = (byte)(chunkSize - 1);
            // step converts an index in this grid into units of the 64-grid. For example, size 32
            // gives step 2, so xj 4 maps to xi0 8.
            uint step = 64 / size;
            ChunkSaveMapping mapping = zdoMan.m_chunkSaveMapping;
            int k = 0;
            if (mapping != null)
            {
                for (uint yj = 0; yj < size; yj += 2)
                {
                    for (uint xj = 0; xj < size; xj += 2)
                    {
                        uint xi0 = xj * step;
                        uint yi0 = yj * step;
                        if (mapping.GetNumZDOs(xi0,        yi0,        bigger)
                          + mapping.GetNumZDOs(xi0 + step, yi0,        bigger)
                          + mapping.GetNumZDOs(xi0,        yi0 + step, bigger)
                          + mapping.GetNumZDOs(xi0 + step, yi0 + step, bigger) > 0)
                        {
                            // A group that already holds saved ZDOs at the finer level is not
                            // merged. Its children are left for the finer level to select.
                            coarse[k] = Blocked;
                        }
                        k++;
                    }
                }
            }

            k = 0;
            for (uint yj = 0; yj < size; yj += 2)
            {
                uint row = yj * size;
                for (uint xj = 0; xj < size; xj += 2)
                {
                    if (coarse[k] >= 0)
                    {
                        int total = fine[row + xj] + fine[row + 1 + xj]
                                  + fine[row + size + xj] + fine[row + size + 1 + xj];
                        // For example, children of 10, 0, 5 and 3 give a coarse count of 18 and
                        // four zeros. An empty group (total 0) becomes Blocked, so it is neither
                        // counted nor selected.
                        if (total > 0 && total < MaxZdosPerBiggerChunk)
                        {
                            coarse[k] = total;
                            fine[row + xj] = 0;
                            fine[row + xj + 1] = 0;
                            fine[row + size + xj] = 0;
                            fine[row + size + xj + 1] = 0;
                        }
                        else
                        {
                            coarse[k] = Blocked;
                        }
                    }
                    k++;
                }
            }
        }

        /// <summary>
        /// Adds every non-empty chunk of one size that is dirty or has no saved mapping yet,
        /// and returns the number of ZDOs in the chunks it added.
        /// </summary>
        private static long Select(int size, byte chunkSize, int[] counts,
            HashSet<ChunkIndex> dirty, ChunkSaveMapping mapping, List<ChunkIndex> selected)
        {
            int step = 64 / size;
            long zdos = 0;
            for (int k = 0; k < counts.Length; k++)
            {
                // This skips both empty chunks and Blocked chunks.
                if (counts[k] <= 0) { continue; }
                int x0 = (k % size) * step;
                uint y0 = (uint)((k / size) * step);
                ChunkIndex index = ChunkIndexFromXY((uint)x0, y0, chunkSize);
                // A chunk is skipped only when it is clean and already present in the mapping. A
                // null mapping selects every non-empty chunk.
                if (!dirty.Contains(index) && mapping != null
                    && mapping.Chunks.ContainsKey(index))
                {
                    continue;
                }
                selected.Add(index);
                zdos += counts[k];
            }
            return zdos;
        }

        private static int NonEmpty(int[] counts)
        {
            int n = 0;
            for (int i = 0; i < counts.Length; i++) { if (counts[i] > 0) { n++; } }
            return n;
        }

        /// <summary>Lower-left zone and zone span of a chunk.</summary>
        public static void ZoneBounds(ChunkIndex index, out int x0, out int y0, out int span)
        {
            var zone = GetZoneFromChunk(index);
            x0 = zone.Item1;
            y0 = zone.Item2;
            // The span doubles per level: 8 for chunkSize 0, up to 64 for chunkSize 3.
            span = 8 << index.m_chunkSize;
        }

        private static readonly int[] s_count0 = new int[64 * 64];
        private static readonly int[] s_count1 = new int[32 * 32];
        private static readonly int[] s_count2 = new int[16 * 16];
        private static readonly int[] s_count3 = new int[8 * 8];
    }
}
