/*
 * Replaces ZDOMan.SaveChunks when a snapshot is ready, writing each chunk file of the world save
 * from bytes already serialized into the snapshot buffer rather than from live objects. The prefix
 * claims the snapshot by clearing SnapshotState.ReadyForWrite. WriteAll then walks the snapshot's
 * chunk ranges together with the key-ordered overflow list, counts the entries that are not
 * pending removal, and hands each chunk to WriteChunk, which streams contiguous byte runs through
 * RunWriter. Dirty chunks that have no snapshot slot are written empty. The cloned chunk mapping
 * is saved only when every chunk write succeeded, and WorldVersion supplies the version header
 * each chunk file starts with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using AsyncSave.Config;
using AsyncSave.Snapshot;
using AsyncSave.Util;

namespace AsyncSave.Patches
{
    internal static class WorldVersion
    {
        /// <summary>
        /// Vanilla writes its world version as int16, and so do we, but the value is read from the
        /// game rather than hardcoded, with a warning when it differs from the compiled one.
        /// </summary>
        private static int Resolve()
        {
            const int Fallback = 42;

            try
            {
                // The field is looked up by name; if it is absent, the result is null and the
                // fallback is returned without the warning that the catch logs.
                System.Reflection.FieldInfo field = AccessTools.DeclaredField(typeof(Version), "c_WorldVersion");
                if (field == null) return Fallback;

                // GetRawConstantValue reads the literal of a const without needing an instance; a
                // constant of a type other than int fails this unboxing cast and lands in the
                // catch.
                int value = (int)field.GetRawConstantValue();
                if (value != Fallback)
                {
                    Log.Warn($"AsyncSave: the game's world save version is {value}, but this build was " +
                        $"compiled against {Fallback}. Writing {value}, which is what vanilla writes. " +
                        "Update the mod if anything about the save format looks wrong.");
                }

                return value;
            }
            catch (Exception e)
            {
                Log.Warn("AsyncSave: could not read Version.c_WorldVersion (" + e.Message + "); " +
                    $"using the compiled value {Fallback}.");
                return Fallback;
            }
        }

        /// <summary>
        /// Resolved once, when the class is first used, so the mismatch or fallback message is
        /// logged then rather than for every chunk file.
        /// </summary>
        public static readonly int Current = Resolve();
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.SaveChunks))]
    internal static class SaveChunksPatch
    {
        /// <summary>
        /// Stats of the last snapshot write.
        /// </summary>
        internal static int LastKeptCount;
        internal static long LastZdoBytes;
        internal static int LastChunkCount;
        internal static bool LastWasSnapshot;

        /// <summary>
        /// Clears all four stats; only WriteAll sets them again, with LastWasSnapshot true.
        /// </summary>
        internal static void ResetWriteStats()
        {
            LastKeptCount = 0;
            LastZdoBytes = 0;
            LastChunkCount = 0;
            LastWasSnapshot = false;
        }

        /// <summary>
        /// False skips the original body; the result is returned through __result.
        /// </summary>
        private static bool Prefix(ZDOMan __instance, string path, FileHelpers.FileSource fileSource,
            ref bool __result)
        {
            // With no snapshot prepared, vanilla's SaveChunks runs unchanged.
            if (!SnapshotState.ReadyForWrite)
                return true;

            // Cleared before writing, so one prepared snapshot is taken by one SaveChunks call; a
            // later call goes to vanilla unless the flag is set again, even if this write fails.
            SnapshotState.ReadyForWrite = false;

            __result = WriteAll(__instance, path, fileSource);
            return false;
        }

        private static bool WriteAll(ZDOMan zdoMan, string path, FileHelpers.FileSource fileSource)
        {
            // Chunk records are updated on a clone, which becomes the current mapping, and the
            // stored m_chunkSaveMapping is left as it was.
            ChunkSaveMapping mapping = zdoMan.m_chunkSaveMapping.Clone();
            zdoMan.m_chunkSaveMappingCurrent = mapping;

            int count = SnapshotState.ChunkCount;
            ChunkRange[] ranges = SnapshotState.ChunkRanges;

            // Each chunk that has a snapshot range gets a mapping record before any file is
            // written, so the filename and record lookups below can find it.
            for (int s = 0; s < count; s++)
                mapping.CreateOrUpdate(ranges[s].Index);

            SnapshotEntry[] entries = SnapshotState.Entries;
            HashSet<ZDOID> removes = SnapshotState.PendingRemoves;
            List<long> overflow = SnapshotState.Overflow;
            SnapshotBuffer buffer = SnapshotState.Buffer;
            // Computed once so that CountKept and WriteChunk skip the per-entry set lookups when
            // nothing is pending removal.
            bool anyRemoves = removes.Count > 0;

            // Overflow is key-ordered, so one walk assigns each entry its chunk.
            int total = 0;
            long zdoBytes = 0L;
            int ofCursor = 0;
            bool ok = true;

            for (int s = 0; s < count; s++)
            {
                ChunkRange range = ranges[s];

                // Each overflow value packs the chunk slot in its upper 32 bits and an entry index
                // in its lower 32 bits. For example, with overflow slots 0, 0, 2, slot 0 gets the
                // window [0, 2), slot 1 gets [2, 2) and slot 2 gets [2, 3).
                int ofStart = ofCursor;
                while (ofCursor < overflow.Count && (int)(overflow[ofCursor] >> 32) == s) ofCursor++;
                int ofEnd = ofCursor;

                string filename = mapping.GetChunkFilename(range.Index);
                if (string.IsNullOrEmpty(filename))
                {
                    // Refuse the save rather than skip one chunk file of several.
                    Log.Error($"AsyncSave: no filename for chunk {range.Index.Chunk} size " +
                        $"{range.Index.m_chunkSize}. Aborting the world save so the partial " +
                        "set of chunk files is rolled back rather than committed.");
                    ok = false;
                    break;
                }

                // A chunk with an Override takes its count from the hook's list. Otherwise the
                // count comes from the snapshot entries, and it has to match what WriteChunk
                // writes after it as the file's header count.
                int kept = range.Override != null ? range.OverrideCount
                    : CountKept(entries, removes, anyRemoves, range, overflow, ofStart, ofEnd);
                ok = WriteChunk(path + filename, fileSource, entries, removes, anyRemoves,
                    buffer, range, overflow, ofStart, ofEnd, kept, out long written);

                // The count written into the chunk file.
                mapping.Get(range.Index).m_numZDOs = kept;
                total += kept;
                zdoBytes += written;

                // The counts of a failed chunk are still recorded and tallied before the loop
                // stops; the false result keeps the mapping from being saved.
                if (!ok) break;
            }

            // The empty path: a dirty chunk the mapping holds that this snapshot has no objects
            // for is written empty, so what was destroyed there does not load back.
            foreach (ZoneSystem.ChunkIndex chunk in zdoMan.m_dirtyChunks[(int)ZDOMan.SaveState.None])
            {
                var info = mapping.Get(chunk);
                // Once a write has failed, the remaining chunks are skipped. Chunks without a
                // mapping record, and chunks that have a snapshot slot and were already written
                // above, are skipped as well.
                if (!ok || info == null || SnapshotState.SelectedSlot.ContainsKey(chunk)) continue;
                info.m_numZDOs = 0;
                // A kept count of zero with an empty overflow window writes a chunk file whose
                // header count is zero.
                ok = WriteChunk(path + info.m_filename, fileSource, entries, removes, anyRemoves,
                    buffer, default, overflow, 0, 0, 0, out _);
            }

            // Stats are recorded even when a write failed, so they describe the attempt rather
            // than a committed save.
            LastKeptCount = total;
            LastZdoBytes = zdoBytes;
            LastChunkCount = count;
            LastWasSnapshot = true;

            if (Settings.Logging.Value >= LogLevel.Detailed)
            {
                Log.Info($"AsyncSave wrote {total} ZDOs into {count} chunk file(s) " +
                    $"({zdoBytes} bytes, {removes.Count} skipped).");
            }

            // Short-circuits, so the cloned mapping is saved only when every chunk write
            // succeeded; the result reaches SaveChunks' caller through __result.
            return ok && mapping.Save(path, fileSource);
        }

        /// <summary>The number of a chunk's entries, own and overflow, that are not pending removal.</summary>
        private static int CountKept(SnapshotEntry[] entries, HashSet<ZDOID> removes, bool anyRemoves,
            ChunkRange range, List<long> overflow, int ofStart, int ofEnd)
        {
            // Without pending removals every entry is kept: the chunk's own count plus its
            // overflow window, so 12 own and 3 overflow give 15.
            int total = range.Count + (ofEnd - ofStart);
            if (!anyRemoves) return total;

            int kept = 0;
            for (int i = range.Start, stop = range.Start + range.Count; i < stop; i++)
                if (!removes.Contains(entries[i].Uid)) kept++;
            // Each overflow value is cast to int, which keeps its lower 32 bits, the entry index.
            for (int i = ofStart; i < ofEnd; i++)
                if (!removes.Contains(entries[(int)overflow[i]].Uid)) kept++;
            return kept;
        }

        private static bool WriteChunk(string fullPath, FileHelpers.FileSource fileSource,
            SnapshotEntry[] entries, HashSet<ZDOID> removes, bool anyRemoves,
            SnapshotBuffer buffer, ChunkRange range, List<long> overflow, int ofStart, int ofEnd,
            int kept, out long written)
        {
            written = 0;

            SaveFileHelper.SaveWrite save = SaveFileHelper.CreateZPackageForWriting(fullPath, fileSource);
            ZPackage zpkg = save.Pkg;
            // Header: the version as int16, then the kept count as int32, which must equal the
            // number of entries that follow.
            zpkg.Write((short)WorldVersion.Current);
            zpkg.Write(kept);
            BinaryWriter bw = zpkg.m_writer;

            // A chunk whose list a PrepareSave hook changed holds that list's bytes instead.
            if (range.Override != null)
            {
                // The override bytes follow the header as they are, without going through the
                // snapshot buffer.
                bw.Write(range.Override);
                written = range.Override.Length;
                return save.Finish();
            }

            // RunWriter is a mutable struct held in this local, so each call updates the same run
            // state that Flush and Written read below.
            RunWriter run = new RunWriter(bw, buffer);

            for (int i = range.Start, end = range.Start + range.Count; i < end; i++)
            {
                SnapshotEntry e = entries[i];
                // A removed entry is left out and ends any pending run, so no single write spans
                // it.
                if (anyRemoves && removes.Contains(e.Uid)) run.Break();
                else run.Add(e);
            }
            for (int i = ofStart; i < ofEnd; i++)
            {
                SnapshotEntry e = entries[(int)overflow[i]];
                if (anyRemoves && removes.Contains(e.Uid)) run.Break();
                else run.Add(e);
            }

            // Writes the last pending run; without it the tail of the chunk would be missing while
            // the header count still included it.
            run.Flush();
            written = run.Written;

            return save.Finish();
        }

        /// <summary>
        /// Coalesces a chunk's surviving entries into maximal runs of consecutive offsets and
        /// writes each run with a single BinaryWriter.Write.
        /// </summary>
        private struct RunWriter
        {
            private readonly BinaryWriter _out;
            private readonly SnapshotBuffer _buffer;
            private int _block;
            private int _offset;
            private int _length;
            public long Written;

            public RunWriter(BinaryWriter output, SnapshotBuffer buffer)
            {
                _out = output;
                _buffer = buffer;
                _block = 0;
                _offset = 0;
                _length = 0;
                Written = 0L;
            }

            public void Add(SnapshotEntry e)
            {
                // Extends the run when the entry starts exactly where the run ends in the same
                // block. A run at offset 100 of length 40 absorbs an entry at 140 of length 20 and
                // becomes length 60, while an entry at 150 starts a new run.
                if (_length > 0 && e.Block == _block && e.Offset == _offset + _length)
                {
                    _length += e.Length;
                    return;
                }
                Flush();
                _block = e.Block;
                _offset = e.Offset;
                _length = e.Length;
            }

            // A skipped entry ends the current run.
            public void Break()
            {
                Flush();
            }

            public void Flush()
            {
                // An empty run writes nothing, so Break and Flush have no effect when no run is
                // pending.
                if (_length == 0) return;
                // One Write per run copies that slice of the block, and Written sums the lengths
                // across all runs.
                _out.Write(_buffer.BlockAt(_block), _offset, _length);
                Written += _length;
                _length = 0;
            }
        }
    }
}
