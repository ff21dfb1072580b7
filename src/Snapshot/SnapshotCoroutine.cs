/*
 * Builds an in-memory copy of the world's changed objects for a save, spread over many frames.
 * Start runs the walk as a coroutine hosted on ZNet, and RunToCompletion pumps the same enumerator
 * inline. Both wrap it in Guarded, which hands the save to the game's own PrepareSave if the walk
 * throws. Run serializes the selected chunks and the portal chunk into SnapshotState's shared
 * buffer and entry table, then brings entries up to date and appends late arrivals. Next it
 * brackets other mods' PrepareSave hooks through RunPrepareSaveHooks and PrepareSaveBody, captures
 * zones, and raises ReadyForWrite. Abort and StopForHook roll the save state back so the game's
 * next save still sees the dirty sets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using AsyncSave.Config;
using AsyncSave.Patches;
using AsyncSave.Util;
using UnityEngine;

namespace AsyncSave.Snapshot
{
    // The save-trigger coroutine: partition just the chunks that gained objects since the last world save, walk
    // them incrementally into one snapshot buffer, then reconcile against live ZDOs.
    internal static class SnapshotCoroutine
    {
        /// <summary>
        /// Handle of the coroutine started by Start, kept so Abort can stop it. It is cleared when
        /// the walk finishes, falls back, stops for a hook or is aborted. RunToCompletion never
        /// sets it.
        /// </summary>
        private static Coroutine _current;
        /// <summary>
        /// Time spent inside the triggering call itself; it is only reported in the timings log
        /// line.
        /// </summary>
        private static float _triggerFrameMs;

        // Reconcile's adds pass runs until the sector lists are quiet; this caps the rounds against new ZDOs
        // arriving faster than the pass drains them. A ZDO that misses the snapshot is still examined by the
        // next world save, and ZDO saving is already one save behind by design, so the cap trades a rare
        // one-save-late ZDO for a bounded tail.
        private const int MaxCatchUpRounds = 4;

        // State that lives across the pause/resume boundary of PrepareSaveBody below.
        private static int _hookPortalSlot;
        /// <summary>
        /// Run's serialized count, carried into CatchUpForHooks and read back by
        /// RunPrepareSaveHooks, because PrepareSaveBody is reached only through zdoMan.PrepareSave
        /// and receives nothing but zdoMan.
        /// </summary>
        private static int _hookSerialized;
        /// <summary>
        /// Position in PendingAdds where Run's adds pass stopped; CatchUpForHooks resumes appending
        /// from here.
        /// </summary>
        private static int _hookAddsCursor;
        /// <summary>
        /// Set as the first act of PrepareSaveBody. It stays false when another mod's prefix
        /// skipped the original method, and RunPrepareSaveHooks treats that as a changed save.
        /// </summary>
        private static bool _hookBodyRan;
        /// <summary>
        /// Exception thrown by PrepareSaveBody itself. RunPrepareSaveHooks checks it before any
        /// hook failure and rethrows it wrapped.
        /// </summary>
        private static Exception _hookBodyError;
        /// <summary>
        /// Stopwatch ticks of this class's own work inside the hook bracket (the body plus
        /// FoldBack), subtracted out only for the timings log.
        /// </summary>
        private static long _hookOwnTicks;

        // A RunToCompletion failure, escaped from the snapshot's own pass by a ZDOMan.PrepareSave hook; rethrown by
        // the blocking exit.
        private static Exception _finalSaveFailure;

        /// <summary>
        /// Installs a fresh TaskCompletionSource before resetting state and raising InProgress, so
        /// Abort and StopForHook complete this save's task and not an older one. The task turns
        /// true when the snapshot is ready or the vanilla fallback took over. It turns false when
        /// the save was aborted or a hook stopped it.
        /// </summary>
        public static Task<bool> Start(ZDOMan zdoMan)
        {
            long triggerTicks = Stopwatch.GetTimestamp();

            var tcs = new TaskCompletionSource<bool>();
            SnapshotState.Task = tcs;
            SnapshotState.ResetForNewSnapshot();
            SnapshotState.InProgress = true;

            // StartCoroutine runs the enumerator synchronously up to its first yield. Run yields
            // straight away when not inline, so this call does only setup. It is hosted on
            // ZNet.instance because Abort stops it on that same object.
            _current = ZNet.instance.StartCoroutine(Guarded(Run(zdoMan, tcs, false), tcs));

            _triggerFrameMs = (Stopwatch.GetTimestamp() - triggerTicks) * 1000f / Stopwatch.Frequency;
            return tcs.Task;
        }

        // Run the snapshot pass inline, for saves that need their files written before they return. The pass
        // runs with an unsliced budget, so it is stepped to completion without yielding to other frames.
        public static void RunToCompletion(ZDOMan zdoMan)
        {
            long triggerTicks = Stopwatch.GetTimestamp();

            // Let the game advance its save state, then roll it back so the pass below starts from the idle
            // state.
            zdoMan.UpdateSaveState();
            // If UpdateSaveState switched to Next, the rollback folds Next's dirty chunks back
            // into None. If the state is still None, the rollback returns at once.
            RollbackSaveState(zdoMan);

            var tcs = new TaskCompletionSource<bool>();
            SnapshotState.Task = tcs;
            SnapshotState.ResetForNewSnapshot();
            SnapshotState.InProgress = true;

            _triggerFrameMs = (Stopwatch.GetTimestamp() - triggerTicks) * 1000f / Stopwatch.Frequency;

            // Each MoveNext runs the walk to its next yield, and the yielded value is thrown away.
            // This loop therefore finishes the whole pass, fallback included, before
            // RunToCompletion returns.
            var walk = Guarded(Run(zdoMan, tcs, true), tcs);
            while (walk.MoveNext())
            {
            }

            // Set only by StopForHook when running inline. It is read and cleared here so a stale
            // failure can't leak into a later inline save.
            var failure = _finalSaveFailure;
            _finalSaveFailure = null;
            if (failure != null)
            {
                // Guarded's own catch already handled anything else; this is a hook's verdict, which the save
                // must not be allowed to swallow.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        // Crash containment for the snapshot coroutine. If the walk throws, the state flags clear and the
        // vanilla PrepareSave pass is replayed, so this trigger's dirty ZDOs and zones land in the game's own
        // save. The task then completes as a finished save would.
        private static IEnumerator Guarded(IEnumerator walk, TaskCompletionSource<bool> tcs)
        {
            // MoveNext and Current are read inside the try, and the value is yielded outside it,
            // because C# forbids yield return inside a try block that has a catch clause.
            while (true)
            {
                object step;
                try
                {
                    if (!walk.MoveNext()) break;
                    step = walk.Current;
                }
                catch (Exception e)
                {
                    Log.Error("AsyncSave: snapshot walk threw, falling back to the vanilla save path. " + e);

                    // The flags clear before the vanilla replay, so no writer treats the
                    // half-filled buffer or zone snapshot as ready.
                    SnapshotState.InProgress = false;
                    SnapshotState.ReadyForWrite = false;
                    ZoneSnapshot.Reset();

                    // Guarded has no ZDOMan parameter, so it uses the live instance.
                    RestoreVanillaPrepare(ZDOMan.instance);

                    // True, because the save goes on through the game's own path; the awaiting
                    // code sees a finished save and not an abort.
                    tcs.TrySetResult(true);
                    _current = null;
                    yield break;
                }

                yield return step;
            }

            // Run completes the task itself on success, and StopForHook sets it false. This only
            // covers a walk that ended without doing either, and it never overwrites an earlier
            // result.
            if (!tcs.Task.IsCompleted) tcs.TrySetResult(true);
        }

        // Roll the save state back, then hand the save to the game's own PrepareSave passes.
        private static void RestoreVanillaPrepare(ZDOMan zdoMan)
        {
            // A failure here is only logged. Guarded still completes the task as true afterwards.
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
                Log.Error("AsyncSave: could not hand the save back to vanilla's PrepareSave. " + e);
            }
        }

        // Undo the save-state switch: the dirty set filled while saving folds back into the idle one, the
        // switch returns to None and m_endSave is cleared.
        private static void RollbackSaveState(ZDOMan zdoMan)
        {
            // With no manager, or a state already idle, there is nothing to undo, so repeated
            // calls (Abort after StopForHook, say) do no harm.
            if (zdoMan == null) return;
            if (zdoMan.m_currentSaveState == ZDOMan.SaveState.None) return;

            var dirty = zdoMan.m_dirtyChunks;
            // Example: None holds chunks {A} and Next holds {B}; afterwards None holds {A, B} and
            // Next is empty, so nothing dirtied during the attempt is lost.
            dirty[(int)ZDOMan.SaveState.None].UnionWith(dirty[(int)ZDOMan.SaveState.Next]);
            dirty[(int)ZDOMan.SaveState.Next].Clear();

            var portal = zdoMan.m_dirtyPortalObjects;
            // The idle portal flag ends up true if either slot was set.
            portal[(int)ZDOMan.SaveState.None] |= portal[(int)ZDOMan.SaveState.Next];
            portal[(int)ZDOMan.SaveState.Next] = false;

            zdoMan.m_currentSaveState = ZDOMan.SaveState.None;
            zdoMan.m_endSave = null;
        }

        // A loading screen or a world going silent: fall back to the vanilla save path.
        public static void Abort(string reason)
        {
            // Returns early only when nothing is in flight: no walk running, nothing waiting to be
            // written, no zone snapshot ready and the task already completed.
            if (!SnapshotState.InProgress && !SnapshotState.ReadyForWrite && !ZoneSnapshot.Ready
                && SnapshotState.Task.Task.IsCompleted)
                return;

            SnapshotState.InProgress = false;
            SnapshotState.ReadyForWrite = false;
            ZoneSnapshot.Reset();

            // Give the dirty sets back to the game so its own save picks them up.
            RollbackSaveState(ZDOMan.instance);

            var tcs = SnapshotState.Task;
            // False tells the awaiting code the snapshot did not happen. TrySetResult leaves an
            // already completed task alone.
            if (!tcs.Task.IsCompleted) tcs.TrySetResult(false);

            // Null when the pass ran inline or already finished, so only a live coroutine is
            // stopped.
            if (_current != null)
            {
                ZNet.instance.StopCoroutine(_current);
                _current = null;
            }

            Log.Info("AsyncSave snapshot aborted: " + reason);
        }

        /// <summary>
        /// The whole pass as one enumerator. Each `slice.EndSlice(); yield return null;
        /// slice.BeginSlice();` triple hands the frame back and opens a new budget block.
        /// runToCompletion skips the first yield and forces an unsliced budget.
        /// </summary>
        private static IEnumerator Run(ZDOMan zdoMan, TaskCompletionSource<bool> tcs, bool runToCompletion)
        {
            if (!runToCompletion) yield return null;

            LogLevel log = Settings.Logging.Value;
            bool timings = Settings.LogTimings;
            var totalStopwatch = Stopwatch.StartNew();

            // Verify runs both reconcile lanes; off for release.
            bool verify = false;
            // Unsliced when verifying or running inline. Every `if (!unsliced)` yield below is
            // then skipped as well.
            bool unsliced = verify | runToCompletion;
            int budgetMs = Settings.SliceBudgetMs.Value;
            bool adaptive = Settings.AdaptiveBudget.Value;
            // Percent to fraction, e.g. a setting of 20 gives 0.2.
            float headroom = Settings.FrameHeadroomPercent.Value / 100f;
            ReconcileMode reconMode = Settings.Reconcile;
            SliceBudget slice = SliceBudget.Create(budgetMs, adaptive, headroom, unsliced);

            ZDOExtraData.RegenerateConnectionHashData();
            // Measured from the start of the pass; the timings log reports it as connHash and
            // subtracts it from the later phases.
            long connMs = totalStopwatch.ElapsedMilliseconds;

            var selected = SnapshotState.Selected;
            // Fills selected with the chunks to walk and reports how many partition chunks are
            // finished and how many ZDOs the selected chunks hold.
            ChunkPartition.Compute(zdoMan, selected, out int finishedChunks, out int selectedZdos);

            bool wasDirty = zdoMan.m_dirtyPortalObjects[(int)zdoMan.m_currentSaveState];
            bool writePortalChunk = wasDirty && zdoMan.m_portalObjects.Count > 0;
            // Example: 12 finished chunks plus a portal chunk gives 13 chunk files.
            SnapshotState.TotalChunkFiles = finishedChunks + (writePortalChunk ? 1 : 0);

            var saveData = new ZDOMan.SaveData();
            var ourChunks = saveData.m_objectsByChunk;
            for (int i = 0; i < selected.Count; i++)
                ourChunks.Add(new Tuple<ZoneSystem.ChunkIndex, List<ZDO>>(selected[i], new List<ZDO>()));

            // The portal chunk gets its own key, appended after the partition groups.
            if (writePortalChunk)
                ourChunks.Add(new Tuple<ZoneSystem.ChunkIndex, List<ZDO>>(ZoneSystem.ChunkPortal, new List<ZDO>()));
            // m_numFiles counts every chunk file from the partition, while m_dirtyFiles counts
            // only the groups this snapshot fills (selected chunks plus the portal group). Both
            // add the same 4.
            saveData.m_numFiles = SnapshotState.TotalChunkFiles + 4;
            saveData.m_dirtyFiles = ourChunks.Count + 4;
            zdoMan.m_saveData = saveData;

            // Completions landing between now and this thread's ZDOMan.Save prefix queue instead of stomping
            // these files.
            zdoMan.m_currentSaveState = ZDOMan.SaveState.Next;

            int serialized = 0;
            // Sizes the visited set, the entry table, the PreparedSave baseline and the buffer
            // presize below.
            int expectedZdos = EstimateZdoCount(zdoMan, selectedZdos, writePortalChunk);

            // Both of these are a single allocation each, paid once for the whole pass instead of growing
            // doubling-by-doubling inside it; at millions of ZDOs that growth is hundreds of MB of temporary churn.
            SnapshotState.Visited.EnsureCapacity(expectedZdos);
            // When sliced, each of these one-off allocations gets a frame of its own.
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

            // When another mod hooks ZDOMan.PrepareSave, the per-entry baseline its hooks are checked against
            // is prepared here, one slice at a time.
            PreparedSave.Enabled = ZdoPrepareSavePatch.HookedByOthers();
            if (PreparedSave.Enabled)
            {
                // Begin yields one value per prepared step. The value is ignored; it only marks
                // where a frame may end.
                foreach (bool step in PreparedSave.Begin(expectedZdos))
                {
                    if (!unsliced)
                    {
                        slice.EndSlice();
                        yield return null;
                        slice.BeginSlice();
                    }
                }
            }

            // Headroom over the last finished save's record size, since this one's object set is not that save's.
            long presizeBytes = (long)((double)expectedZdos * SnapshotState.BytesPerZdoEma * 1.15);
            SnapshotState.Buffer.EnsureCapacity(presizeBytes);

            if (!unsliced)
            {
                slice.EndSlice();
                yield return null;
                slice.BeginSlice();
            }
            long presizeMs = totalStopwatch.ElapsedMilliseconds - connMs;

            // Copied into a set for the per-ZDO lookups below.
            _portalPrefabs.Clear();
            var portalPrefabList = Game.instance.PortalPrefabHash;
            for (int i = 0; i < portalPrefabList.Count; i++) _portalPrefabs.Add(portalPrefabList[i]);

            var scratch = SnapshotState.SectorScratch;
            var zdoBySector = zdoMan.m_objectsBySector;
            // BeginChunk opens a slot for the chunk and EndChunk closes it after all its sectors.
            // Each chunk covers a square of spanSectors by spanSectors sectors, starting at
            // (sectorX0, sectorY0).
            for (int c = 0; c < selected.Count; c++)
            {
                int slot = SnapshotState.BeginChunk(selected[c]);
                ChunkPartition.ZoneBounds(selected[c], out int sectorX0, out int sectorY0, out int spanSectors);
                for (int zy = sectorY0; zy < sectorY0 + spanSectors; zy++)
                for (int zx = sectorX0; zx < sectorX0 + spanSectors; zx++)
                {
                    var sectorList = zdoBySector[(int)ZoneSystem.SectorToIndex(zx, zy).Sector];
                    if (sectorList == null || sectorList.Count == 0) continue;
                    // The walk resumes at index i after a yield, so it works on a copy of the
                    // sector list taken here. Objects the sector gains later are handled by the
                    // adds pass.
                    scratch.Clear();
                    foreach (var zdo in sectorList) scratch.Add(zdo);
                    int i = 0;
                    while (i < scratch.Count)
                    {
                        // Returns where the budget ran out, or scratch.Count once the sector is
                        // done; a partial return is followed by a yield and a resumed call.
                        i = SerializeRange(scratch, i, ref slice, ref serialized);
                        if (i < scratch.Count)
                        {
                            slice.EndSlice();
                            yield return null;
                            slice.BeginSlice();
                        }
                    }
                }
                SnapshotState.EndChunk(slot);
            }

            long chunkMs = totalStopwatch.ElapsedMilliseconds;
            int chunkBlocks = slice.Blocks;

            // The portal chunk is walked after the regular chunks.
            int portalSlot = -1;
            if (writePortalChunk)
            {
                portalSlot = SnapshotState.BeginPortalChunk();

                scratch.Clear();
                // All portal lists are flattened into one scratch list. Null lists are skipped.
                foreach (var kv in zdoMan.m_portalObjects)
                {
                    var list = kv.Value;
                    if (list == null) continue;
                    scratch.AddRange(list);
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
            // Drops the references to this pass's ZDOs now that the walks are over.
            scratch.Clear();
            long reconStartMs = totalStopwatch.ElapsedMilliseconds;
            int reconStartBlocks = slice.Blocks;

            // Reconcile: bring every captured entry whose live ZDO changed since the walk up to date.
            int reconciledMutations = 0;
            int appendedAdds = 0;
            int remainingAdds = 0;
            int dirtyExamined = 0;
            int catchUpExamined = 0;

            if (reconMode == ReconcileMode.Dirty || verify)
            {
                var dirty = SnapshotState.PendingDirty;
                var dirtyScratch = SnapshotState.DirtyScratch;
                // Up to MaxCatchUpRounds + 1 rounds. Each round moves the pending ids into scratch
                // and clears the set, so ids that turn dirty during the round wait for the next
                // round. catchUpExamined is non-zero only if the final round was reached.
                for (int round = 0; round <= MaxCatchUpRounds && dirty.Count > 0; round++)
                {
                    dirtyScratch.Clear();
                    dirtyScratch.AddRange(dirty);
                    dirty.Clear();
                    dirtyExamined += dirtyScratch.Count;
                    if (round == MaxCatchUpRounds) catchUpExamined = dirtyScratch.Count;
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
                }
                dirtyScratch.Clear();
            }
            if (reconMode == ReconcileMode.FullScan || verify)
            {
                // Fixed at the start, so entries appended during this scan (there are none here)
                // or by the adds pass are not part of it.
                int entryLimit = SnapshotState.EntryCount;
                int i = 0;
                while (i < entryLimit)
                {
                    i = ReconcileRange(zdoMan, i, ref slice, ref reconciledMutations);
                    if (i < entryLimit)
                    {
                        slice.EndSlice();
                        yield return null;
                        slice.BeginSlice();
                    }
                }
            }

            // Objects the sector lists gained since the walk, appended as overflow entries of their chunk, in
            // bounded rounds.
            int addsCursor = 0;
            {
                var pendingAdds = SnapshotState.PendingAdds;
                // At most MaxCatchUpRounds rounds. Each round's end is fixed at entry, so adds
                // arriving while it runs form the next round's range. addsCursor persists across
                // rounds and into the hook bracket.
                for (int round = 0; round < MaxCatchUpRounds && addsCursor < pendingAdds.Count; round++)
                {
                    int end = pendingAdds.Count;
                    while (addsCursor < end)
                    {
                        addsCursor = AppendAddsRange(zdoMan, addsCursor, end, portalSlot,
                            ref slice, ref appendedAdds);
                        if (addsCursor < end)
                        {
                            slice.EndSlice();
                            yield return null;
                            slice.BeginSlice();
                        }
                    }
                }
                // Ids still past the cursor once the rounds ran out; only reported in the warning
                // below.
                remainingAdds = pendingAdds.Count - addsCursor;
            }

            // Sorted after the last append of this pass. CatchUpForHooks sorts again after its own
            // appends.
            SnapshotState.Overflow.Sort();

            long reconMs = totalStopwatch.ElapsedMilliseconds - reconStartMs;
            int reconBlocks = slice.Blocks - reconStartBlocks + 1;

            // Other mods' ZDOMan.PrepareSave hooks run last, against the finished snapshot. A hook that throws
            // stops this save.
            long hooksBeginMs = totalStopwatch.ElapsedMilliseconds;
            int hookReserialized = 0;
            int hookOverridden = 0;
            if (PreparedSave.Enabled)
            {
                // portalSlot and serialized go by reference because the hook body may open the
                // portal chunk and serialize more objects.
                var hookFailure = RunPrepareSaveHooks(zdoMan, ref portalSlot, ref serialized, addsCursor,
                    out hookReserialized, out hookOverridden);
                if (hookFailure != null)
                {
                    // A hook's failure ends the save here and skips the zone capture and ready
                    // flags.
                    StopForHook(zdoMan, tcs, hookFailure, runToCompletion);
                    yield break;
                }

                // The body drained what was left; anything still in the set was deliberately held back.
                remainingAdds = 0;
            }
            long hooksMs = totalStopwatch.ElapsedMilliseconds - hooksBeginMs;

            long zoneBeginMs = totalStopwatch.ElapsedMilliseconds;
            // Timed separately and reported as zoneCapture.
            ZoneSnapshot.Capture(ZoneSystem.instance);
            long zoneMs = totalStopwatch.ElapsedMilliseconds - zoneBeginMs;

            RandEventSystem.instance.PrepareSave();
            PersistentEventSystem.instance.PrepareSave();

            // Stand in for the timer a real ZDOMan.Save assigns; the save thread reads it to pace itself.
            ZNet.instance.m_saveThreadStartTime = Time.realtimeSinceStartup;

            slice.EndSlice();
            totalStopwatch.Stop();

            // The flags flip only after every byte is in the buffer and the zones are captured.
            SnapshotState.InProgress = false;
            SnapshotState.ReadyForWrite = true;
            ZoneSnapshot.Ready = true;

            SnapshotState.RecordBytesPerZdo(SnapshotState.Buffer.TotalBytes, serialized);
            if (PreparedSave.Enabled) PreparedSave.Trim(SnapshotState.EntryCount);
            _current = null;
            // Completed after the flags, so code continuing from the task already sees
            // ReadyForWrite.
            tcs.TrySetResult(true);

            if (remainingAdds > 0)
            {
                Log.Warn($"AsyncSave: {remainingAdds} sector entries arrived faster than the adds pass "
                         + $"could drain them and were left unexamined after {MaxCatchUpRounds} rounds. Most "
                         + "will be objects already in this save; a few may be one save behind. Raise the slice"
                         + " budget if this recurs.");
            }

            if (timings)
            {
                Log.Info($"AsyncSave phases: connHash={connMs}ms presize={presizeMs}ms "
                         + $"chunkWalk={chunkMs - connMs - presizeMs}ms/{chunkBlocks}blocks "
                         + $"portals={reconStartMs - chunkMs}ms "
                         + $"reconcile+adds={reconMs}ms/{reconBlocks}blocks (mode={reconMode} "
                         + $"dirty={dirtyExamined} catchUp={catchUpExamined}) "
                         + (PreparedSave.Enabled
                             ? $"prepareSaveHooks={hooksMs}ms (ours={_hookOwnTicks * 1000L / Stopwatch.Frequency}ms "
                               + $"reserialized={hookReserialized} overridden={hookOverridden}) "
                             : "")
                         + $"zoneCapture={zoneMs}ms (zones={ZoneSnapshot.ZoneCount} "
                         + $"locations={ZoneSnapshot.LocationCount}) "
                         + $"total={totalStopwatch.ElapsedMilliseconds}ms triggerFrame={_triggerFrameMs:0.0}ms "
                         + $"worstBlock={slice.WorstBlockMs:0.00}ms blocks={slice.Blocks} "
                         + $"target={slice.TargetFrameMs:0.0}ms cap={slice.CapTargetMs:0.0}ms "
                         + $"budget={slice.LastBudgetMs:0.00}ms headroom={Settings.FrameHeadroomPercent.Value}% "
                         + $"baseFrame={slice.BaseFrameMs:0.0}ms");
            }

            // Entries captured minus objects reported removed; used in both log lines.
            int kept = SnapshotState.EntryCount - SnapshotState.PendingRemoves.Count;

            if (log == LogLevel.Simple)
            {
                Log.Info($"AsyncSave snapshot: {kept} ZDOs across {SnapshotState.ChunkCount} "
                         + $"chunk(s) of {SnapshotState.TotalChunkFiles} in {totalStopwatch.ElapsedMilliseconds} ms "
                         + $"over {slice.Blocks} frames (worst block: {slice.WorstBlockMs:0.00} ms).");
            }
            else if (log >= LogLevel.Detailed)
            {
                Log.Info($"AsyncSave snapshot: serialized={serialized} reconciled={reconciledMutations} "
                         + $"adds={appendedAdds} removes={SnapshotState.PendingRemoves.Count} kept={kept} "
                         + $"chunks={SnapshotState.ChunkCount}/{SnapshotState.TotalChunkFiles} "
                         + $"overflow={SnapshotState.Overflow.Count} "
                         + $"buffer={SnapshotState.Buffer.TotalBytes} bytes cap={SnapshotState.Buffer.Capacity} "
                         + $"bufBlocks={SnapshotState.Buffer.BlockCount} "
                         + $"bytesPerZdo={SnapshotState.BytesPerZdoEma:0.0} "
                         + $"total={totalStopwatch.ElapsedMilliseconds}ms recon={reconMs}ms "
                         + $"blocks={slice.Blocks} worstBlock={slice.WorstBlockMs:0.00}ms");
            }
        }

        // Runs ZDOMan.PrepareSave, and with it other mods' hooks and PrepareSaveBody, on this thread. Returns
        // the failure that stopped this save, null if it ran to completion.
        private static Exception RunPrepareSaveHooks(ZDOMan zdoMan, ref int portalSlot, ref int serialized,
            int addsCursor, out int reserialized, out int overridden)
        {
            // Zeroed first because the method can return or throw before FoldBack sets them.
            reserialized = 0;
            overridden = 0;

            _hookPortalSlot = portalSlot;
            _hookSerialized = serialized;
            _hookAddsCursor = addsCursor;
            _hookBodyRan = false;
            _hookBodyError = null;
            _hookOwnTicks = 0;

            // The body must not consume this trigger's dirty reports; they belong to the next world save.
            // Swap in empty sets for the pause and fold what the body dirtied back in afterwards.
            var dirtyChunks = zdoMan.m_dirtyChunks;
            // Example: the idle set holds {A}, which is parked here. The hooks dirty {B} into the
            // empty _hookDirty, CatchUpForHooks walks from {B}, and the finally block leaves None
            // holding {A, B}.
            var drained = dirtyChunks[(int)ZDOMan.SaveState.None];
            _hookDirty.Clear();
            dirtyChunks[(int)ZDOMan.SaveState.None] = _hookDirty;

            var dirtyPortal = zdoMan.m_dirtyPortalObjects;
            bool drainedPortal = dirtyPortal[(int)ZDOMan.SaveState.None];
            // Parked the same way, so CatchUpForHooks sees only the portal flag the hooks
            // themselves raise.
            dirtyPortal[(int)ZDOMan.SaveState.None] = false;

            // The hooks see the idle save state while they run.
            zdoMan.m_currentSaveState = ZDOMan.SaveState.None;

            Exception hookFailure = null;
            // Raised only for this call and always lowered again in the finally block.
            ZdoPrepareSavePatch.Active = true;
            try
            {
                // Reaches other mods' prefixes and postfixes and, unless a prefix skips it,
                // PrepareSaveBody.
                zdoMan.PrepareSave();
            }
            catch (Exception e)
            {
                hookFailure = e;
            }
            finally
            {
                ZdoPrepareSavePatch.Active = false;
                drained.UnionWith(dirtyChunks[(int)ZDOMan.SaveState.None]);
                dirtyChunks[(int)ZDOMan.SaveState.None] = drained;

                dirtyPortal[(int)ZDOMan.SaveState.None] |= drainedPortal;

                // Back where Run put it, unless the body ran to completion and set it itself.
                if (!_hookBodyRan || _hookBodyError != null)
                    zdoMan.m_currentSaveState = ZDOMan.SaveState.Next;
            }

            portalSlot = _hookPortalSlot;
            serialized = _hookSerialized;

            // The body's own failure outranks a hook's. Thrown rather than returned, it propagates
            // through Run into Guarded, which falls back to the vanilla save.
            if (_hookBodyError != null)
            {
                throw new InvalidOperationException("AsyncSave's stand-in for ZDOMan.PrepareSave failed", _hookBodyError);
            }

            // Returned to Run, which calls StopForHook.
            if (hookFailure != null) return hookFailure;

            // Another mod's prefix skipped the original, so the body never published the snapshot.
            if (!_hookBodyRan)
            {
                // Also thrown, so Guarded replays the vanilla PrepareSave.
                throw new HookChangedSaveException("another mod's prefix skipped ZDOMan.PrepareSave");
            }

            long ticks = Stopwatch.GetTimestamp();
            // Runs only after a clean bracket; its outputs appear in the timings log.
            PreparedSave.FoldBack(zdoMan, out reserialized, out overridden);
            _hookOwnTicks += Stopwatch.GetTimestamp() - ticks;
            return null;
        }

        // PrepareSave's own body, running on this thread inside the bracket above.
        public static void PrepareSaveBody(ZDOMan zdoMan)
        {
            // Set before anything can throw, so a failing body still counts as entered and its
            // error is reported.
            _hookBodyRan = true;

            long begin = Stopwatch.GetTimestamp();
            try
            {
                // Catch-up runs first so Publish sees the entries already brought up to date.
                CatchUpForHooks(zdoMan);
                PreparedSave.Publish(zdoMan);

                // Next is the state the dirty sets were already drained under at the trigger.
                zdoMan.m_currentSaveState = ZDOMan.SaveState.Next;
                // Run sets InProgress false again later; this one is raised early, during the
                // bracket.
                SnapshotState.InProgress = false;
            }
            catch (Exception e)
            {
                _hookBodyError = e;
                throw;
            }
            // Counted only on success; a throw leaves the ticks unrecorded.
            _hookOwnTicks += Stopwatch.GetTimestamp() - begin;

            ZDOExtraData.PrepareSave();
        }

        // Re-examine what the save hooks changed since the walk: chunks they dirtied that the walk did not
        // cover, the portal chunk, objects added to the sector lists, dirty ZDOs and entries a hook rewrote.
        private static void CatchUpForHooks(ZDOMan zdoMan)
        {
            // An unsliced budget: the hook bracket runs within one call, so every range helper
            // below is called once from index 0 and is expected to finish.
            var budget = SliceBudget.Create(0, false, 0f, true);
            int serialized = _hookSerialized;

            // Only chunks whose m_chunkSize is 0 are taken from the hooks' dirty set, copied into
            // a list before any are walked.
            _hookMarked.Clear();
            foreach (var chunk in _hookDirty)
            {
                if (chunk.m_chunkSize == 0) _hookMarked.Add(chunk);
            }

            foreach (var chunk in _hookMarked)
            {
                // A chunk this save's own walk already covered needs nothing: the reconcile passes below
                // re-read its members from the live instances.
                if (SnapshotState.SlotForChunk(chunk) >= 0) continue;

                // A chunk known to the partition is walked as it is. A chunk TryGetNewChunk can
                // build is walked and also adds one to the file count.
                if (ChunkPartition.TryGetChunk(chunk, out var exact))
                {
                    WalkChunkNow(zdoMan, exact, ref budget, ref serialized);
                }
                else if (ChunkPartition.TryGetNewChunk(zdoMan, chunk, out var newChunk))
                {
                    WalkChunkNow(zdoMan, newChunk, ref budget, ref serialized);
                    SnapshotState.TotalChunkFiles++;
                }
            }

            // The portal chunk is opened here only when the hooks raised the portal flag, Run did
            // not already write one, and portal objects exist.
            if (zdoMan.m_dirtyPortalObjects[(int)ZDOMan.SaveState.None]
                && _hookPortalSlot < 0 && zdoMan.m_portalObjects.Count > 0)
            {
                _hookPortalSlot = SnapshotState.BeginPortalChunk();

                var scratch = SnapshotState.SectorScratch;
                scratch.Clear();
                foreach (var kv in zdoMan.m_portalObjects)
                {
                    var list = kv.Value;
                    if (list == null) continue;
                    scratch.AddRange(list);
                }

                SerializePortalRange(scratch, 0, ref budget, ref serialized);
                scratch.Clear();

                SnapshotState.EndChunk(_hookPortalSlot);
                SnapshotState.TotalChunkFiles++;
            }

            // Adds the sector lists gained after Run's adds pass stopped.
            int appended = 0;
            var pendingAdds = SnapshotState.PendingAdds;
            int addsCursor = _hookAddsCursor;
            // Resumes at Run's cursor. Each call runs to the current list length, and later rounds
            // pick up ids appended meanwhile.
            for (int round = 0; round < MaxCatchUpRounds && addsCursor < pendingAdds.Count; round++)
            {
                addsCursor = AppendAddsRange(zdoMan, addsCursor, pendingAdds.Count, _hookPortalSlot,
                    ref budget, ref appended);
            }

            int reconciledMutations = 0;
            var dirty = SnapshotState.PendingDirty;
            var dirtyScratch = SnapshotState.DirtyScratch;
            // The same bounded rounds as Run's dirty pass, each done in a single call.
            for (int round = 0; round <= MaxCatchUpRounds && dirty.Count > 0; round++)
            {
                dirtyScratch.Clear();
                dirtyScratch.AddRange(dirty);
                dirty.Clear();
                ReconcileDirtyRange(zdoMan, dirtyScratch, 0, ref budget, ref reconciledMutations);
            }
            dirtyScratch.Clear();

            // Re-serialize each entry a hook changed since it was captured, while the world is still frozen,
            // so the bytes the files hold match what the hooks wrote.
            var hookEntries = SnapshotState.Entries;
            var buffer = SnapshotState.Buffer;
            // Entries whose live ZDO no longer exists keep the bytes captured earlier.
            foreach (int idx in PreparedSave.CollectLiveChanges())
            {
                var live = zdoMan.GetZDO(hookEntries[idx].Uid);
                if (live != null) RewriteEntry(live, buffer, ref hookEntries[idx], idx);
            }

            SnapshotState.Overflow.Sort();
            // Written back for RunPrepareSaveHooks to return to Run.
            _hookSerialized = serialized;
        }

        // One chunk's whole walk, done on the spot with the budget the caller passes.
        private static void WalkChunkNow(ZDOMan zdoMan, ZoneSystem.ChunkIndex chunk, ref SliceBudget slice,
            ref int serialized)
        {
            // Mirrors Run's chunk loop without yields. One SerializeRange call per sector relies
            // on the caller's budget never stopping it.
            int slot = SnapshotState.BeginChunk(chunk);
            ChunkPartition.ZoneBounds(chunk, out int sectorX0, out int sectorY0, out int spanSectors);
            var scratch = SnapshotState.SectorScratch;
            var bySector = zdoMan.m_objectsBySector;
            for (int zy = sectorY0; zy < sectorY0 + spanSectors; zy++)
            for (int zx = sectorX0; zx < sectorX0 + spanSectors; zx++)
            {
                var sectorList = bySector[(int)ZoneSystem.SectorToIndex(zx, zy).Sector];
                if (sectorList == null || sectorList.Count == 0) continue;
                scratch.Clear();
                scratch.AddRange(sectorList);
                SerializeRange(scratch, 0, ref slice, ref serialized);
            }
            scratch.Clear();
            SnapshotState.EndChunk(slot);
        }

        /// <summary>
        /// Undoes the whole attempt: clears the snapshot flags and zone snapshot, drops the pending
        /// save data and extra data, and returns the dirty sets to the game. The task is completed
        /// false. Inline saves also get the failure rethrown by RunToCompletion.
        /// </summary>
        private static void StopForHook(ZDOMan zdoMan, TaskCompletionSource<bool> tcs, Exception failure,
            bool runToCompletion)
        {
            SnapshotState.InProgress = false;
            SnapshotState.ReadyForWrite = false;
            ZoneSnapshot.Reset();
            zdoMan.m_saveData = null;
            ZDOExtraData.ClearSave();
            RollbackSaveState(zdoMan);
            _current = null;

            tcs.TrySetResult(false);
            Log.Error("AsyncSave: another mod stopped this world save from its ZDOMan.PrepareSave hook, as it "
                      + "would have stopped the game's own save. " + failure);

            if (runToCompletion)
            {
                _finalSaveFailure = failure;
            }
        }

        // Capacity for the snapshot's object list: the selected ZDO total, the portal lists if the portal
        // chunk is written, and a small margin.
        private static int EstimateZdoCount(ZDOMan zdoMan, int selectedZdos, bool portals)
        {
            // Summed in a long and clamped. Example: 5,000 selected ZDOs plus 20 portal objects
            // gives 6,044.
            long estimate = selectedZdos;
            if (portals)
            {
                foreach (var kv in zdoMan.m_portalObjects)
                {
                    if (kv.Value != null) estimate += kv.Value.Count;
                }
            }
            return estimate + 1024 > int.MaxValue ? int.MaxValue : (int)estimate + 1024;
        }

        private static readonly HashSet<int> _portalPrefabs = new HashSet<int>();
        /// <summary>
        /// Stands in for the idle dirty set while the hooks run; CatchUpForHooks walks from its
        /// contents.
        /// </summary>
        private static readonly HashSet<ZoneSystem.ChunkIndex> _hookDirty = new HashSet<ZoneSystem.ChunkIndex>();
        /// <summary>
        /// Scratch list of the hook-dirtied chunks to walk.
        /// </summary>
        private static readonly List<ZoneSystem.ChunkIndex> _hookMarked = new List<ZoneSystem.ChunkIndex>();

        // Shared by the sector walk, the portal walk and the adds pass.
        private static bool AppendEntry(ZDO live, VisitedSet visited, SnapshotBuffer buffer, ref SnapshotEntry[] entries,
            ref int entryCount)
        {
            // Returns false when the uid is already captured, so an object reached twice is stored
            // once and the second attempt counts as nothing. Add maps the uid to the index the
            // entry is about to take.
            if (!visited.Add(live.m_uid, entryCount)) return false;
            var index = entryCount;

            int block, offset;
            // Appends at the buffer's cursor and reports where the record starts and how long it
            // is.
            int length = ZdoSerializer.Write(live, buffer, out block, out offset);

            // When the table is full, GrowEntries returns a larger array, and the ref hands it
            // back to the caller's local.
            if (index == entries.Length) entries = SnapshotState.GrowEntries(index);
            entries[index].Uid = live.m_uid;
            entries[index].Block = block;
            entries[index].Offset = offset;
            entries[index].Length = length;
            entries[index].DataRevision = live.DataRevision;
            if (PreparedSave.Enabled)
            {
                // Baseline the hooks' changes are later compared against.
                PreparedSave.Fill(index, live);
            }
            // The count advances only after the entry is fully filled in.
            entryCount = index + 1;
            return true;
        }

        /// <summary>
        /// Returns the index to resume at. The object at that index has not been handled yet.
        /// Counts are kept in locals and written back on both exits, so a paused range leaves
        /// SnapshotState consistent.
        /// </summary>
        private static int SerializeRange(List<ZDO> scratch, int from, ref SliceBudget slice, ref int serialized)
        {
            var visited = SnapshotState.Visited;
            var buffer = SnapshotState.Buffer;
            var entries = SnapshotState.Entries;
            var portalPrefabs = _portalPrefabs;
            int end = scratch.Count;
            int localSerialized = serialized;
            int localEntryCount = SnapshotState.EntryCount;

            for (int i = from; i < end; i++)
            {
                // Checked before each object, so a pause never splits one object's append.
                if (slice.Step())
                {
                    serialized = localSerialized;
                    SnapshotState.EntryCount = localEntryCount;
                    return i;
                }

                var zdo = scratch[i];

                // Non-persistent objects are not saved, and portal objects belong to the portal chunk.
                if (zdo.Persistent && !portalPrefabs.Contains(zdo.GetPrefab())
                    && AppendEntry(zdo, visited, buffer, ref entries, ref localEntryCount))
                {
                    localSerialized++;
                }
            }

            serialized = localSerialized;
            SnapshotState.EntryCount = localEntryCount;
            return end;
        }

        // The portal chunk's objects are appended without a persistent or prefab check.
        private static int SerializePortalRange(List<ZDO> scratch, int from, ref SliceBudget slice, ref int serialized)
        {
            var visited = SnapshotState.Visited;
            var buffer = SnapshotState.Buffer;
            var entries = SnapshotState.Entries;
            int end = scratch.Count;
            int localSerialized = serialized;
            int localEntryCount = SnapshotState.EntryCount;

            for (int i = from; i < end; i++)
            {
                if (slice.Step())
                {
                    serialized = localSerialized;
                    SnapshotState.EntryCount = localEntryCount;
                    return i;
                }
                if (AppendEntry(scratch[i], visited, buffer, ref entries, ref localEntryCount))
                    localSerialized++;
            }

            serialized = localSerialized;
            SnapshotState.EntryCount = localEntryCount;
            return end;
        }

        // Objects the sector lists gained since the walk, skipped when removed again, appended as overflow
        // entries of the chunk (or the portal chunk) they belong to.
        private static int AppendAddsRange(ZDOMan zdoMan, int from, int n, int portalSlot, ref SliceBudget slice,
            ref int appended)
        {
            // Returns n once every id in [from, n) is handled, or the index where the budget
            // stopped.
            var pendingAdds = SnapshotState.PendingAdds;
            var pendingRemoves = SnapshotState.PendingRemoves;
            var visited = SnapshotState.Visited;
            var buffer = SnapshotState.Buffer;
            var entries = SnapshotState.Entries;
            var portalPrefabs = _portalPrefabs;
            int localAppended = appended;
            int localEntryCount = SnapshotState.EntryCount;

            for (int i = from; i < n; i++)
            {
                if (slice.Step())
                {
                    appended = localAppended;
                    SnapshotState.EntryCount = localEntryCount;
                    return i;
                }

                var uid = pendingAdds[i];
                // An object added and then removed again is left out.
                if (pendingRemoves.Contains(uid)) continue;

                var instance = zdoMan.GetZDO(uid);
                if (instance == null) continue;

                int slot;
                // Portal objects join the portal chunk and skip the persistence check; a slot of
                // -1 (no portal chunk) drops them at the test below.
                if (portalPrefabs.Contains(instance.GetPrefab()))
                {
                    slot = portalSlot;
                }
                else
                {
                    if (!instance.Persistent) continue;
                    // Other objects must be persistent and lie in a sector of a walked chunk;
                    // otherwise the slot is negative and they are skipped.
                    slot = SnapshotState.SlotForSector(instance.GetSectorIndex());
                }
                if (slot < 0) continue;

                int prior = localEntryCount;
                if (!AppendEntry(instance, visited, buffer, ref entries, ref localEntryCount)) continue;
                // Records the new entry's index as overflow of its chunk slot.
                SnapshotState.AddOverflow(slot, prior);
                localAppended++;
            }

            appended = localAppended;
            SnapshotState.EntryCount = localEntryCount;
            return n;
        }

        // Rewrites the captured entries of dirty ZDOs whose DataRevision moved since they were captured.
        private static int ReconcileDirtyRange(ZDOMan zdoMan, List<ZDOID> dirty, int from, ref SliceBudget slice,
            ref int reconciled)
        {
            var entries = SnapshotState.Entries;
            var buffer = SnapshotState.Buffer;
            var visited = SnapshotState.Visited;
            var removedIds = SnapshotState.PendingRemoves;
            int end = dirty.Count;
            int localReconciled = reconciled;

            for (int i = from; i < end; i++)
            {
                if (slice.Step()) { reconciled = localReconciled; return i; }

                var uid = dirty[i];
                // The Count test skips the set lookup when nothing was removed.
                if (removedIds.Count > 0 && removedIds.Contains(uid)) continue;
                // Only already captured objects are rewritten; uncaptured ones belong to the adds
                // pass.
                if (!visited.TryGetIndex(uid, out int idx)) continue;

                var live = zdoMan.GetZDO(uid);
                if (live == null) continue;

                var snapshot = entries[idx];
                if (live.DataRevision != snapshot.DataRevision)
                {
                    RewriteEntry(live, buffer, ref snapshot, idx);
                    entries[idx] = snapshot;
                    localReconciled++;
                }
            }

            reconciled = localReconciled;
            return end;
        }

        /// <summary>
        /// The full-scan lane: compares every entry up to the count at call time with its live ZDO.
        /// </summary>
        private static int ReconcileRange(ZDOMan zdoMan, int from, ref SliceBudget slice, ref int reconciled)
        {
            var entries = SnapshotState.Entries;
            var buffer = SnapshotState.Buffer;
            int end = SnapshotState.EntryCount;
            int localReconciled = reconciled;

            for (int i = from; i < end; i++)
            {
                if (slice.Step())
                {
                    reconciled = localReconciled;
                    return i;
                }

                var snapshot = entries[i];
                var live = zdoMan.GetZDO(snapshot.Uid);
                if (live == null) continue;

                if (live.DataRevision != snapshot.DataRevision)
                {
                    RewriteEntry(live, buffer, ref snapshot, i);
                    entries[i] = snapshot;
                    localReconciled++;
                }
            }

            reconciled = localReconciled;
            return end;
        }

        // Reserializes into entry e's current slot when the width is unchanged (the common case: scalar fields
        // change, strings do not resize); otherwise appends.
        private static void RewriteEntry(ZDO live, SnapshotBuffer buffer, ref SnapshotEntry e, int index)
        {
            int priorBlock = buffer.Block;
            int priorPosition = buffer.Position;
            // The buffer is moved to the entry's record, and the write is limited to its old
            // length.
            buffer.Seek(e.Block, e.Offset);

            int block, offset;
            int length = ZdoSerializer.Write(live, buffer, out block, out offset, e.Length);

            // Restore the append cursor before a width change appends the record anew.
            buffer.Seek(priorBlock, priorPosition);
            // A negative length means the record no longer fits its old width. Example: a 40-byte
            // record that now needs 44 is written afresh at the restored end of the buffer, and
            // the entry points there.
            if (length < 0)
            {
                e.Length = ZdoSerializer.Write(live, buffer, out block, out offset);
                e.Block = block;
                e.Offset = offset;
            }
            else
            {
                e.Length = length;
            }
            // Matching revisions make later reconcile passes skip this entry until it changes
            // again.
            e.DataRevision = live.DataRevision;

            if (PreparedSave.Enabled)
            {
                // The rewritten entry's baseline is its current value.
                PreparedSave.Refresh(index, live);
            }
        }
    }
}
