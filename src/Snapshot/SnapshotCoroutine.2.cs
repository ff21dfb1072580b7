using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using AsyncSave.Config;
using UnityEngine;
using LogLevel = AsyncSave.Config.LogLevel;
using Settings = AsyncSave.Config.Settings;

namespace AsyncSave.Snapshot
{
    /// <summary>
    /// The sliced serialization walk. Everything here runs on the main thread, in frame-sized
    /// slices.
    /// </summary>
    internal static class SnapshotCoroutine
    {
        private static Coroutine _current;
        private static float _triggerFrameMs;

        /// <summary>
        /// Bound on the rounds that drain the dirty and add queues once the chunk walk is done.
        /// Mutations keep arriving on the main thread between slices, so each round may leave a
        /// few behind for the next.
        /// </summary>
        private const int MaxCatchUpRounds = 4;

        public static Task<bool> Start(ZDOMan zdoMan)
        {
            long triggerStarted = Stopwatch.GetTimestamp();
            var tcs = new TaskCompletionSource<bool>();

            // Bound immediately, so a writer that finds ReadyForWrite false waits on this
            // completion source.
            SnapshotState.Task = tcs;
            SnapshotState.ResetForNewSnapshot();
            SnapshotState.InProgress = true;

            _current = ZNet.instance.StartCoroutine(Guarded(Run(zdoMan, tcs, runToCompletion: false), tcs));
            _triggerFrameMs = (Stopwatch.GetTimestamp() - triggerStarted) * 1000f / Stopwatch.Frequency;
            return tcs.Task;
        }

        /// <summary>
        /// Runs the whole walk synchronously on the calling (main) thread, with no time
        /// slicing. Produces the same SnapshotState as the sliced walk.
        /// </summary>
        public static void RunToCompletion(ZDOMan zdoMan)
        {
            long triggerStarted = Stopwatch.GetTimestamp();
            zdoMan.UpdateSaveState();

            // Cancel any state UpdateSaveState may already have set up; the walk sets the save
            // state itself.
            RollbackSaveState(zdoMan);

            var tcs = new TaskCompletionSource<bool>();
            SnapshotState.Task = tcs;
            SnapshotState.ResetForNewSnapshot();
            SnapshotState.InProgress = true;
            _triggerFrameMs = (Stopwatch.GetTimestamp() - triggerStarted) * 1000f / Stopwatch.Frequency;

            IEnumerator walk = Guarded(Run(zdoMan, tcs, runToCompletion: true), tcs);
            while (walk.MoveNext())
            {
                // The unsliced walk yields nothing it needs the Unity scheduler for.
            }
        }

        private static IEnumerator Guarded(IEnumerator walk, TaskCompletionSource<bool> tcs)
        {
            while (true)
            {
                object current;
                try
                {
                    if (!walk.MoveNext())
                    {
                        break;
                    }
                    current = walk.Current;
                }
                catch (Exception e)
                {
                    // The walk touches game collections while they may be mutating, so a
                    // missed invariant must degrade to the vanilla save, never kill it.
                    Util.Log.Error($"AsyncSave: snapshot walk threw, falling back to the vanilla save path. {e}");

                    SnapshotState.InProgress = false;
                    SnapshotState.ReadyForWrite = false;
                    ZoneSnapshot.Reset();

                    // Hand the save back to vanilla's PrepareSave.
                    RestoreVanillaPrepare(ZDOMan.instance);

                    tcs.TrySetResult(true);
                    _current = null;
                    yield break;
                }
                yield return current;
            }

            if (!tcs.Task.IsCompleted)
            {
                tcs.TrySetResult(true);
            }
        }

        /// <summary>
        /// Returns the save state to Idle and runs vanilla's PrepareSave on the ZDO manager and
        /// the zone and event systems.
        /// </summary>
        private static void RestoreVanillaPrepare(ZDOMan zdoMan)
        {
            try
            {
                RollbackSaveState(zdoMan);
                zdoMan.PrepareSave();
                ZoneSystem.instance.PrepareSave();
                RandEventSystem.instance.PrepareSave();
                PersistentEventSystem.instance.PrepareSave();
            }
            catch (Exception e)
            {
                Util.Log.Error($"AsyncSave: could not hand the save back to vanilla's PrepareSave. {e}");
            }
        }

        /// <summary>
        /// Returns ZDOMan's save state machine to Idle, merging the backup dirty partition back
        /// into the primary one. It is a no-op when the state is already Idle.
        /// </summary>
        private static void RollbackSaveState(ZDOMan zdoMan)
        {
            if (zdoMan == null || zdoMan.m_currentSaveState == ZDOMan.SaveState.Idle)
            {
                return;
            }

            // Mutations recorded while the state was Serializing went into the backup
            // partition; merge it back so the partition counts stay balanced.
            var dirty = zdoMan.m_dirtyChunks;
            dirty[0].UnionWith(dirty[1]);
            dirty[1].Clear();

            var portals = zdoMan.m_dirtyPortalObjects;
            portals[0] |= portals[1];
            portals[1] = false;

            zdoMan.m_currentSaveState = ZDOMan.SaveState.Idle;
            zdoMan.m_endSave = null;
        }

        public static void Abort(string reason)
        {
            if (!SnapshotState.InProgress && !SnapshotState.ReadyForWrite && !ZoneSnapshot.Ready && SnapshotState.Task.Task.IsCompleted)
            {
                return;
            }

            SnapshotState.InProgress = false;
            SnapshotState.ReadyForWrite = false;
            ZoneSnapshot.Reset();
            RollbackSaveState(ZDOMan.instance);

            TaskCompletionSource<bool> tcs = SnapshotState.Task;
            if (!tcs.Task.IsCompleted)
            {
                tcs.TrySetResult(false);
            }

            if (_current != null)
            {
                ZNet.instance.StopCoroutine(_current);
                _current = null;
            }

            Util.Log.Info("AsyncSave snapshot aborted: " + reason);
        }

        private static IEnumerator Run(ZDOMan zdoMan, TaskCompletionSource<bool> tcs, bool runToCompletion)
        {
            if (!runToCompletion)
            {
                // Start a frame later, so the frame that triggered the snapshot can return first.
                yield return null;
            }

            LogLevel log = Settings.Logging.Value;
            bool timings = Settings.LogTimings;
            Stopwatch totalStopwatch = Stopwatch.StartNew();

            bool verify = false;
            bool unsliced = verify || runToCompletion;
            int configuredBudgetMs = Settings.SliceBudgetMs.Value;
            bool adaptive = Settings.AdaptiveBudget.Value;
            float headroomFraction = Settings.FrameHeadroomPercent.Value / 100f;
            ReconcileMode reconMode = Settings.Reconcile;
            var slice = SliceBudget.Create(configuredBudgetMs, adaptive, headroomFraction, unsliced);

            ZDOExtraData.RegenerateConnectionHashData();
            long connMs = totalStopwatch.ElapsedMilliseconds;

            List<ZoneSystem.ChunkIndex> selected = SnapshotState.Selected;
            ChunkPartition.Compute(zdoMan, selected, out int filesPerPartition, out int nonEmptyZones);

            bool portalState = zdoMan.m_dirtyPortalObjects[(int)zdoMan.m_currentSaveState];
            bool writePortalChunk = portalState && zdoMan.m_portalObjects.Count > 0;
            int chunkFiles = filesPerPartition + (writePortalChunk ? 1 : 0);

            SnapshotState.TotalChunkFiles = chunkFiles;

            // Seed the save bundle with an empty list per chunk file, so any writer sees the
            // file counts.
            var saveData = new ZDOMan.SaveData();
            var objectsByChunk = saveData.m_objectsByChunk;
            for (int i = 0; i < selected.Count; i++)
            {
                objectsByChunk.Add(new Tuple<ZoneSystem.ChunkIndex, List<ZDO>>(selected[i], new List<ZDO>()));
            }
            if (writePortalChunk)
            {
                objectsByChunk.Add(new Tuple<ZoneSystem.ChunkIndex, List<ZDO>>(ZoneSystem.ChunkPortal, new List<ZDO>()));
            }

            saveData.m_numFiles = chunkFiles + 4;
            saveData.m_dirtyFiles = objectsByChunk.Count + 4;
            zdoMan.m_saveData = saveData;

            zdoMan.m_currentSaveState = ZDOMan.SaveState.Serializing;

            int serialized = 0;
            int expectedZdos = EstimateZdoCount(zdoMan, nonEmptyZones, writePortalChunk);

            SnapshotState.Visited.EnsureCapacity(expectedZdos);
            if (!unsliced)
            {
                slice.EndSlice();
                yield return null;
                slice.BeginSlice();
            }

            SnapshotState.EnsureEntryCapacity(expectedZdos);
            if (!unsliced)
            {
                slice.EndSlice();
                yield return null;
                slice.BeginSlice();
            }

            long estimatedBytes = (long)(expectedZdos * (double)SnapshotState.BytesPerZdoEma * 1.15);
            SnapshotState.Buffer.EnsureCapacity(estimatedBytes);
            if (!unsliced)
            {
                slice.EndSlice();
                yield return null;
                slice.BeginSlice();
            }

            long presizeMs = totalStopwatch.ElapsedMilliseconds - connMs;

            // The hash set answers the portal-prefab test in O(1) per object.
            var portalPrefabHashes = _portalPrefabs;
            portalPrefabHashes.Clear();
            List<int> portalHashes = Game.instance.PortalPrefabHash;
            for (int i = 0; i < portalHashes.Count; i++)
            {
                portalPrefabHashes.Add(portalHashes[i]);
            }

            List<ZDO> scratch = SnapshotState.SectorScratch;
            List<ZDO>[] sectors = zdoMan.m_objectsBySector;

            // ---- Chunk-ranged walk over the frozen selection ----------------------------
            for (int c = 0; c < selected.Count; c++)
            {
                int slot = SnapshotState.BeginChunk(selected[c]);
                ChunkPartition.ZoneBounds(selected[c], out int zx0, out int zy0, out int span);

                for (int zy = zy0; zy < zy0 + span; zy++)
                {
                    for (int zx = zx0; zx < zx0 + span; zx++)
                    {
                        List<ZDO> sector = sectors[ZoneSystem.SectorToIndex(zx, zy).Sector];
                        if (sector == null || sector.Count == 0)
                        {
                            continue;
                        }

                        scratch.Clear();
                        scratch.AddRange(sector);
                        int i = 0;
                        while (i < scratch.Count)
                        {
                            i = SerializeRange(scratch, i, ref slice, ref serialized);
                            if (i < scratch.Count)
                            {
                                slice.EndSlice();
                                yield return null;
                                slice.BeginSlice();
                            }
                        }
                    }
                }

                SnapshotState.EndChunk(slot);
            }

            // The walk covers non-portal sectors only.
            long chunkMs = totalStopwatch.ElapsedMilliseconds;
            int chunkBlocks = slice.Blocks;

            // ---- Portal chunk -------------------------------------------------------------
            int portalSlot = -1;
            if (writePortalChunk)
            {
                portalSlot = SnapshotState.BeginChunk(ZoneSystem.ChunkPortal);
                scratch.Clear();
                foreach (KeyValuePair<ZoneSystem.SectorIndex, List<ZDO>> kv in zdoMan.m_portalObjects)
                {
                    List<ZDO> bucket = kv.Value;
                    if (bucket != null)
                    {
                        scratch.AddRange(bucket);
                    }
                }

                int i = 0;
                while (i < scratch.Count)
                {
                    i = SerializePortalRange(scratch, i, ref slice, ref serialized);
                    if (i < scratch.Count)
                    {
                        slice.EndSlice();
                        yield return null;
                        slice.BeginSlice();
                    }
                }

                SnapshotState.EndChunk(portalSlot);
            }
            scratch.Clear();

            // ---- Reconciliation over the captured ranges ------------------------------------
            long reconStartMs = totalStopwatch.ElapsedMilliseconds;
            int reconStartBlocks = slice.Blocks;
            int reconciledMutations = 0;
            int appendedAdds = 0;
            int remainingDirty = 0;
            int dirtyExamined = 0;
            int catchUpExamined = 0;

            // Dirty mode reconciles only the ZDOs its mutation queue names; FullScan compares
            // the data revision of every serialized entry.
            if (reconMode == ReconcileMode.Dirty || verify)
            {
                HashSet<ZDOID> dirty = SnapshotState.PendingDirty;
                List<ZDOID> dirtyScratch = SnapshotState.DirtyScratch;

                int round = 0;
                while (round <= MaxCatchUpRounds && dirty.Count > 0)
                {
                    dirtyScratch.Clear();
                    dirtyScratch.AddRange(dirty);
                    dirty.Clear();
                    dirtyExamined += dirtyScratch.Count;
                    if (round == MaxCatchUpRounds)
                    {
                        catchUpExamined = dirtyScratch.Count;
                    }

                    int i = 0;
                    while (i < dirtyScratch.Count)
                    {
                        i = ReconcileDirtyRange(zdoMan, dirtyScratch, i, ref slice, ref reconciledMutations);
                        if (i < dirtyScratch.Count)
                        {
                            slice.EndSlice();
                            yield return null;
                            slice.BeginSlice();
                        }
                    }

                    round++;
                }

                dirtyScratch.Clear();
            }

            if (reconMode == ReconcileMode.FullScan || verify)
            {
                int entryCount = SnapshotState.EntryCount;
                int i = 0;
                while (i < entryCount)
                {
                    i = ReconcileRange(zdoMan, i, ref slice, ref reconciledMutations);
                    if (i < entryCount)
                    {
                        slice.EndSlice();
                        yield return null;
                        slice.BeginSlice();
                    }
                }
            }

            List<ZDOID> adds = SnapshotState.PendingAdds;
            int added = 0;
            int addRound = 0;
            while (addRound < MaxCatchUpRounds && added < adds.Count)
            {
                int n = adds.Count;
                while (added < n)
                {
                    added = AppendAddsRange(zdoMan, added, n, portalSlot, ref slice, ref appendedAdds);
                    if (added < n)
                    {
                        slice.EndSlice();
                        yield return null;
                        slice.BeginSlice();
                    }
                }
                addRound++;
            }
            remainingDirty = adds.Count - added;

            // Order the overflow records by slot, then by entry index.
            SnapshotState.Overflow.Sort();

            long reconEndMs = totalStopwatch.ElapsedMilliseconds;
            long reconMs = reconEndMs - reconStartMs;
            int reconBlocks = slice.Blocks - reconStartBlocks + 1;

            long zoneStartMs = totalStopwatch.ElapsedMilliseconds;
            ZoneSnapshot.Capture(ZoneSystem.instance);
            long zoneMs = totalStopwatch.ElapsedMilliseconds - zoneStartMs;

            RandEventSystem.instance.PrepareSave();
            PersistentEventSystem.instance.PrepareSave();
            ZNet.instance.m_saveThreadStartTime = UnityEngine.Time.realtimeSinceStartup;

            slice.EndSlice();
            totalStopwatch.Stop();

            SnapshotState.InProgress = false;
            SnapshotState.ReadyForWrite = true;
            ZoneSnapshot.Ready = true;
            SnapshotState.RecordBytesPerZdo(SnapshotState.Buffer.TotalBytes, serialized);
            _current = null;
            tcs.TrySetResult(true);

            if (remainingDirty > 0)
            {
                Util.Log.Warn(
                    $"AsyncSave: {remainingDirty} sector entries arrived faster than the adds pass " +
                    $"could drain them and were left unexamined after {MaxCatchUpRounds} rounds. Most " +
                    "will be objects already in this save; a few may be one save behind. Raise the slice budget if this recurs.");
            }

            if (timings)
            {
                Util.Log.Info(
                    $"AsyncSave phases: connHash={connMs}ms presize={presizeMs}ms " +
                    $"chunkWalk={chunkMs - connMs - presizeMs}ms/{chunkBlocks}blocks " +
                    $"portals={reconStartMs - chunkMs}ms " +
                    $"reconcile+adds={reconMs}ms/{reconBlocks}blocks (mode={reconMode} dirty={dirtyExamined} catchUp={catchUpExamined}) " +
                    $"zoneCapture={zoneMs}ms (zones={ZoneSnapshot.ZoneCount} locations={ZoneSnapshot.LocationCount}) " +
                    $"total={totalStopwatch.ElapsedMilliseconds}ms triggerFrame={_triggerFrameMs:0.0}ms " +
                    $"worstBlock={slice.WorstBlockMs:0.00}ms blocks={slice.Blocks} " +
                    $"target={slice.TargetFrameMs:0.0}ms cap={slice.CapTargetMs:0.0}ms " +
                    $"budget={slice.LastBudgetMs:0.00}ms headroom={Settings.FrameHeadroomPercent.Value}% " +
                    $"baseFrame={slice.BaseFrameMs:0.0}ms");
            }

            int kept = SnapshotState.EntryCount - SnapshotState.PendingRemoves.Count;
            if (log == LogLevel.Simple)
            {
                Util.Log.Info(
                    $"AsyncSave snapshot: {kept} ZDOs across {SnapshotState.ChunkCount} " +
                    $"chunk(s) of {SnapshotState.TotalChunkFiles} in {totalStopwatch.ElapsedMilliseconds} ms " +
                    $"over {slice.Blocks} frames (worst block: {slice.WorstBlockMs:0.00} ms).");
            }
            else if (log >= LogLevel.Full)
            {
                Util.Log.Info(
                    $"AsyncSave snapshot: serialized={serialized} reconciled={reconciledMutations} " +
                    $"adds={appendedAdds} removes={SnapshotState.PendingRemoves.Count} kept={kept} " +
                    $"chunks={SnapshotState.ChunkCount}/{SnapshotState.TotalChunkFiles} " +
                    $"overflow={SnapshotState.Overflow.Count} " +
                    $"buffer={SnapshotState.Buffer.TotalBytes} bytes cap={SnapshotState.Buffer.Capacity} " +
                    $"bufBlocks={SnapshotState.Buffer.BlockCount} " +
                    $"bytesPerZdo={SnapshotState.BytesPerZdoEma:0.0} " +
                    $"total={totalStopwatch.ElapsedMilliseconds}ms recon={reconMs}ms " +
                    $"blocks={slice.Blocks} worstBlock={slice.WorstBlockMs:0.00}ms");
            }
        }

        private static int EstimateZdoCount(ZDOMan zdoMan, int selectedZdos, bool portals)
        {
            long estimate = selectedZdos;
            if (portals)
            {
                foreach (KeyValuePair<ZoneSystem.SectorIndex, List<ZDO>> kv in zdoMan.m_portalObjects)
                {
                    if (kv.Value != null)
                    {
                        estimate += kv.Value.Count;
                    }
                }
            }
            estimate += 1024;
            return estimate > int.MaxValue ? int.MaxValue : (int)estimate;
        }

        /// <summary>
        /// Records a uid's serialized position. Returns false when the uid is already present,
        /// which is how the walk and the adds pass defer to each other.
        /// </summary>
        private static bool AppendEntry(ZDO live, VisitedSet visited, SnapshotBuffer buffer,
            ref SnapshotEntry[] entries, ref int entryCount)
        {
            if (!visited.Add(live.m_uid, entryCount))
            {
                return false;
            }

            int length = ZdoSerializer.Write(live, buffer, out int block, out int offset, int.MaxValue);

            if (entryCount == entries.Length)
            {
                entries = SnapshotState.GrowEntries(entryCount);
            }

            entries[entryCount].Uid = live.m_uid;
            entries[entryCount].Block = block;
            entries[entryCount].Offset = offset;
            entries[entryCount].Length = length;
            entries[entryCount].DataRevision = live.DataRevision;
            entryCount++;
            return true;
        }

        private static int SerializeRange(List<ZDO> scratch, int from, ref SliceBudget slice, ref int serialized)
        {
            VisitedSet visited = SnapshotState.Visited;
            SnapshotBuffer buffer = SnapshotState.Buffer;
            SnapshotEntry[] entries = SnapshotState.Entries;
            HashSet<int> portalPrefabHashes = _portalPrefabs;

            int count = scratch.Count;
            int s = serialized;
            int entryCount = SnapshotState.EntryCount;
            for (int k = from; k < count; k++)
            {
                if (slice.Step())
                {
                    serialized = s;
                    SnapshotState.EntryCount = entryCount;
                    return k;
                }

                ZDO live = scratch[k];
                // Non-persistent objects are not saved; portal prefabs go to the portal chunk.
                if (!live.Persistent || portalPrefabHashes.Contains(live.GetPrefab()))
                {
                    continue;
                }

                if (AppendEntry(live, visited, buffer, ref entries, ref entryCount))
                {
                    s++;
                }
            }

            serialized = s;
            SnapshotState.EntryCount = entryCount;
            return count;
        }

        private static int SerializePortalRange(List<ZDO> scratch, int from, ref SliceBudget slice, ref int serialized)
        {
            VisitedSet visited = SnapshotState.Visited;
            SnapshotBuffer buffer = SnapshotState.Buffer;
            SnapshotEntry[] entries = SnapshotState.Entries;

            int count = scratch.Count;
            int s = serialized;
            int entryCount = SnapshotState.EntryCount;
            for (int k = from; k < count; k++)
            {
                if (slice.Step())
                {
                    serialized = s;
                    SnapshotState.EntryCount = entryCount;
                    return k;
                }

                // Everything here belongs in the portal file.
                if (AppendEntry(scratch[k], visited, buffer, ref entries, ref entryCount))
                {
                    s++;
                }
            }

            serialized = s;
            SnapshotState.EntryCount = entryCount;
            return count;
        }

        /// <summary>
        /// Walks the add queue from <paramref name="from"/> up to <paramref name="n"/>.
        /// The count is fixed for one round; adds queued while the loop runs are left for the
        /// next round, and a uid already serialized is not appended twice.
        /// </summary>
        private static int AppendAddsRange(ZDOMan zdoMan, int from, int n, int portalSlot,
            ref SliceBudget slice, ref int appended)
        {
            List<ZDOID> adds = SnapshotState.PendingAdds;
            HashSet<ZDOID> removed = SnapshotState.PendingRemoves;
            VisitedSet visited = SnapshotState.Visited;
            SnapshotBuffer buffer = SnapshotState.Buffer;
            SnapshotEntry[] entries = SnapshotState.Entries;

            int a = appended;
            int entryCount = SnapshotState.EntryCount;
            for (int k = from; k < n; k++)
            {
                if (slice.Step())
                {
                    appended = a;
                    SnapshotState.EntryCount = entryCount;
                    return k;
                }

                ZDOID uid = adds[k];
                if (removed.Contains(uid))
                {
                    // Removed again this pulse; the removal wins, it is already queued.
                    continue;
                }

                ZDO live = zdoMan.GetZDO(uid);
                if (live == null)
                {
                    // Created and destroyed within the same snapshot; it was never saved.
                    continue;
                }

                // Portal prefabs go to the portal chunk; everything else to the chunk that
                // holds its sector.
                int slot;
                if (_portalPrefabs.Contains(live.GetPrefab()))
                {
                    slot = portalSlot;
                }
                else if (!live.Persistent)
                {
                    continue;
                }
                else
                {
                    slot = SnapshotState.SlotForSector(live.GetSectorIndex());
                }

                if (slot < 0)
                {
                    // No captured chunk file places this object.
                    continue;
                }

                int at = entryCount;
                if (AppendEntry(live, visited, buffer, ref entries, ref entryCount))
                {
                    SnapshotState.AddOverflow(slot, at);
                    a++;
                }
            }

            appended = a;
            SnapshotState.EntryCount = entryCount;
            return n;
        }

        /// <summary>
        /// Walks the dirty queue from <paramref name="from"/>, rewriting every serialized ZDO
        /// whose data revision no longer matches what was written. Returns the index where the
        /// budget ran out so the caller can end the slice and resume.
        /// </summary>
        private static int ReconcileDirtyRange(ZDOMan zdoMan, List<ZDOID> dirty, int from,
            ref SliceBudget slice, ref int reconciled)
        {
            SnapshotEntry[] entries = SnapshotState.Entries;
            SnapshotBuffer buffer = SnapshotState.Buffer;
            VisitedSet visited = SnapshotState.Visited;
            HashSet<ZDOID> removed = SnapshotState.PendingRemoves;

            int count = dirty.Count;
            int r = reconciled;
            for (int k = from; k < count; k++)
            {
                if (slice.Step())
                {
                    reconciled = r;
                    return k;
                }

                ZDOID uid = dirty[k];
                if (removed.Count > 0 && removed.Contains(uid))
                {
                    continue;
                }

                if (!visited.TryGetIndex(uid, out int idx))
                {
                    // Not serialized yet; the adds pass owns it.
                    continue;
                }

                ZDO live = zdoMan.GetZDO(uid);
                if (live == null)
                {
                    continue;
                }

                SnapshotEntry e = entries[idx];
                if (live.DataRevision != e.DataRevision)
                {
                    RewriteEntry(live, buffer, ref e);
                    entries[idx] = e;
                    r++;
                }
            }

            reconciled = r;
            return count;
        }

        /// <summary>
        /// Walks the serialized entries from <paramref name="from"/> and rewrites every
        /// ZDO whose data revision no longer matches what was written.
        /// Returns the index where the budget ran out so the caller can end the slice and
        /// resume from there.
        /// </summary>
        private static int ReconcileRange(ZDOMan zdoMan, int from, ref SliceBudget slice, ref int reconciled)
        {
            SnapshotEntry[] entries = SnapshotState.Entries;
            SnapshotBuffer buffer = SnapshotState.Buffer;
            int entryCount = SnapshotState.EntryCount;

            int r = reconciled;
            int i = from;
            while (i < entryCount)
            {
                if (slice.Step())
                {
                    reconciled = r;
                    return i;
                }

                SnapshotEntry e = entries[i];
                ZDO live = zdoMan.GetZDO(e.Uid);
                if (live != null && live.DataRevision != e.DataRevision)
                {
                    RewriteEntry(live, buffer, ref e);
                    entries[i] = e;
                    r++;
                }

                i++;
            }

            reconciled = r;
            return entryCount;
        }

        /// <summary>
        /// Serializes <paramref name="live"/> again. When the bytes fit in the entry's recorded
        /// slot they are written there and the cursor is restored; otherwise the bytes are
        /// appended at the cursor and the entry points at the new location.
        /// </summary>
        private static void RewriteEntry(ZDO live, SnapshotBuffer buffer, ref SnapshotEntry e)
        {
            int savedBlock = buffer.Block;
            int savedPosition = buffer.Position;

            buffer.Seek(e.Block, e.Offset);
            int length = ZdoSerializer.Write(live, buffer, out int block, out int offset, e.Length);
            buffer.Seek(savedBlock, savedPosition);

            if (length < 0)
            {
                e.Length = ZdoSerializer.Write(live, buffer, out block, out offset, int.MaxValue);
                e.Block = block;
                e.Offset = offset;
            }
            else
            {
                e.Length = length;
            }

            e.DataRevision = live.DataRevision;
        }

        // Reused across snapshots.
        private static readonly HashSet<int> _portalPrefabs = new HashSet<int>();
    }

    /// <summary>Plain storage for the snapshot's working state. One set of arrays for the process,
    /// reset between pulses.</summary>
    internal static class SnapshotState
    {
        /// <summary>Starting sizes; the working set grows to the high-water mark.</summary>
        private const int SeedBufferBytes = 4 * 1024 * 1024;
        private const int SeedEntries = 64 * 1024;
        private const int SeedVisited = 64 * 1024;
        private const int SeedChunks = 256;
        private const int MaxEntries = 89478485;

        public static volatile bool InProgress;
        public static volatile bool ReadyForWrite;

        public static readonly SnapshotBuffer Buffer = new SnapshotBuffer(SeedBufferBytes);
        /// <summary>Serialized positions of the snapshot's ZDOs, in the order they were written.</summary>
        public static SnapshotEntry[] Entries = new SnapshotEntry[SeedEntries];
        public static int EntryCount;

        /// <summary>
        /// One range per chunk file, in chunk file order.
        /// </summary>
        public static ChunkRange[] ChunkRanges = new ChunkRange[SeedChunks];
        public static int ChunkCount;
        public static int TotalChunkFiles;

        /// <summary>Chunk index -> chunk-file slot. Every chunk the walk opens gets a slot.</summary>
        public static readonly Dictionary<ZoneSystem.ChunkIndex, int> SelectedSlot =
            new Dictionary<ZoneSystem.ChunkIndex, int>();

        /// <summary>Appends made after a chunk's range closed: (slot &lt;&lt; 32) | entry index.</summary>
        public static readonly List<long> Overflow = new List<long>(256);

        public static readonly List<ZDOID> PendingAdds = new List<ZDOID>(1024);
        public static readonly HashSet<ZDOID> PendingRemoves = new HashSet<ZDOID>(ZdoIdComparer.Instance);
        /// <summary>Mutation queue drained for dirty-set reconciliation.</summary>
        public static readonly HashSet<ZDOID> PendingDirty = new HashSet<ZDOID>(ZdoIdComparer.Instance);
        public static readonly VisitedSet Visited = new VisitedSet(SeedVisited);
        public static readonly List<ZDO> SectorScratch = new List<ZDO>(4096);
        public static readonly List<ZDOID> DirtyScratch = new List<ZDOID>(1024);

        public static readonly List<ZoneSystem.ChunkIndex> Selected = new List<ZoneSystem.ChunkIndex>(256);

        /// <summary>
        /// Running average of serialized bytes per ZDO, used to pre-size the next snapshot's
        /// buffer with 15% headroom.
        /// </summary>
        public static float BytesPerZdoEma = 48f;

        public static System.Threading.Tasks.TaskCompletionSource<bool> Task = CompletedSource();

        public static void RecordBytesPerZdo(long bytes, int count)
        {
            if (count <= 0)
            {
                return;
            }

            float current = (float)(bytes / (double)count);
            BytesPerZdoEma += (current - BytesPerZdoEma) * 0.5f;
        }

        /// <summary>
        /// Replaces the completion source with one that has already fired, so nothing waits for
        /// a snapshot that is not coming.
        /// </summary>
        public static void SignalNoSnapshot()
        {
            Task = CompletedSource();
        }

        /// <summary>A completion source that has already fired, for pulses that have nothing to
        /// wait for.</summary>
        private static System.Threading.Tasks.TaskCompletionSource<bool> CompletedSource()
        {
            var done = new System.Threading.Tasks.TaskCompletionSource<bool>();
            done.SetResult(true);
            return done;
        }

        public static void ResetForNewSnapshot()
        {
            ReadyForWrite = false;
            ZoneSnapshot.Reset();
            Buffer.Reset();
            EntryCount = 0;
            ChunkCount = 0;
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

        /// <summary>Returns the save working arrays to their seed sizes, so memory grown for one
        /// large world is not held for the rest of the run.</summary>
        public static void ReleasePools()
        {
            Buffer.Release(SeedBufferBytes);
            Entries = new SnapshotEntry[SeedEntries];
            EntryCount = 0;
            ChunkRanges = new ChunkRange[SeedChunks];
            ChunkCount = 0;
            Visited.Release(SeedVisited);
            ZoneSnapshot.ReleasePools();

            SelectedSlot.Clear();
            Overflow.Clear();
            Overflow.TrimExcess();
            Selected.Clear();
            Selected.TrimExcess();
            PendingAdds.Clear();
            PendingAdds.TrimExcess();
            PendingRemoves.Clear();
            PendingDirty.Clear();
            SectorScratch.Clear();
            SectorScratch.TrimExcess();
            DirtyScratch.Clear();
            DirtyScratch.TrimExcess();
        }

        /// <summary>Resizes the entries array once, before serialization.</summary>
        public static void EnsureEntryCapacity(int expected)
        {
            if (expected <= Entries.Length)
            {
                return;
            }

            int capacity = expected > MaxEntries ? MaxEntries : expected;
            Entries = new SnapshotEntry[capacity];
        }

        /// <summary>Grows the entries array by half, copying the used prefix; throws when the
        /// array cannot grow past <paramref name="count"/>.</summary>
        public static SnapshotEntry[] GrowEntries(int count)
        {
            long capacity = (long)Entries.Length + (Entries.Length >> 1) + 1024;
            if (capacity > MaxEntries)
            {
                capacity = MaxEntries;
            }
            if (capacity <= count)
            {
                throw new InvalidOperationException(
                    $"AsyncSave: the snapshot needs more than {MaxEntries} ZDO entries, which is as " +
                    "many as one array can hold. Set 'World save' to false to use the vanilla save.");
            }

            var grown = new SnapshotEntry[capacity];
            Array.Copy(Entries, grown, count);
            Entries = grown;
            return grown;
        }

        /// <summary>
        /// Opens a chunk range for <paramref name="index"/> and returns its slot.
        /// <see cref="EndChunk"/> closes the one recorded here.
        /// </summary>
        public static int BeginChunk(ZoneSystem.ChunkIndex index)
        {
            if (ChunkCount == ChunkRanges.Length)
            {
                var grown = new ChunkRange[ChunkRanges.Length * 2];
                Array.Copy(ChunkRanges, grown, ChunkCount);
                ChunkRanges = grown;
            }

            int slot = ChunkCount++;
            ChunkRanges[slot].Index = index;
            ChunkRanges[slot].Start = EntryCount;
            ChunkRanges[slot].Count = 0;
            SelectedSlot[index] = slot;
            return slot;
        }

        public static void EndChunk(int slot)
        {
            ChunkRanges[slot].Count = EntryCount - ChunkRanges[slot].Start;
        }

        /// <summary>Records an append made after the chunk ranges closed.</summary>
        public static void AddOverflow(int slot, int entryIndex)
        {
            Overflow.Add(((long)slot << 32) | (uint)entryIndex);
        }

        /// <summary>
        /// The chunk-file slot a sector serializes into: its own chunk if that was selected,
        /// otherwise the first selected chunk of the larger groupings that contain it; -1 when
        /// none was selected.
        /// </summary>
        public static int SlotForSector(ZoneSystem.SectorIndex sectorIndex)
        {
            ZoneSystem.ChunkIndex chunk = ZoneSystem.GetZonesChunk(sectorIndex);
            if (SelectedSlot.TryGetValue(chunk, out int slot))
            {
                return slot;
            }

            for (byte size = 1; size <= 3; size++)
            {
                ZoneSystem.ChunkIndex candidate = ZoneSystem.ChunkIndexFromIndexAndSize(chunk, size);
                if (SelectedSlot.TryGetValue(candidate, out slot))
                {
                    return slot;
                }
            }

            return -1;
        }
    }

    /// <summary>Equality comparer for ZDOID keys in the snapshot's hash sets.</summary>
    internal sealed class ZdoIdComparer : System.Collections.Generic.IEqualityComparer<ZDOID>
    {
        public static readonly ZdoIdComparer Instance = new ZdoIdComparer();
        private ZdoIdComparer() { }

        public bool Equals(ZDOID a, ZDOID b) => a == b;

        public int GetHashCode(ZDOID id) => Hash(id);

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static int Hash(ZDOID id) => (int)id.ID * 397 ^ id.UserKey;
    }
}
