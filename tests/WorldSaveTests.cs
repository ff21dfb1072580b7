/*
 * The world save driven as the game drives it, checked by loading the files back; then the rules
 * it rests on: the chunk partition, the slice budget, the visited set, the snapshot buffer and the
 * fallback to the vanilla save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AsyncSave.Config;
using AsyncSave.Snapshot;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class WorldSaveTests
{
    /// <summary>
    /// Runs once per reconcile mode. Both must load back the same world as captured when the walk
    /// ended.
    /// </summary>
    [Theory]
    [InlineData(nameof(ReconcileMode.Dirty))]
    [InlineData(nameof(ReconcileMode.FullScan))]
    public void Autosave_WritesTheWorldAsItStoodWhenTheSnapshotFinished(string reconcile)
    {
        using var t = new TestHost();
        // With a fixed 1 ms budget, 6000 objects span many frames. That is why the autosave leaves
        // the snapshot still in progress.
        TestHost.SlowSnapshots();
        Settings.DeltaReconciliation.Value = Enum.Parse<ReconcileMode>(reconcile);
        Settings.Logging.Value = LogLevel.Detailed;
        t.Host.Spawn(6000);
        t.Host.Autosave();
        Assert.True(SnapshotState.InProgress);

        // Edits, additions and removals land between the frames of the walk, on objects it has
        // captured and on objects it has yet to reach.
        int mutated = 0;
        // Frames are pumped until the walk ends. Mutations happen only while 0 < EntryCount <
        // 4000, so they fall mid-walk, with some objects captured and others not yet reached.
        while (SnapshotState.InProgress)
        {
            if (SnapshotState.EntryCount > 0 && SnapshotState.EntryCount < 4000)
            {
                // Two objects already in the visited set. One gets a longer value, so its captured
                // record is stale; the other is destroyed after capture.
                var captured = ZDOMan.instance.m_objectsByID.Values.Where(z => SnapshotState.Visited.TryGetIndex(z.m_uid, out _)).Take(2).ToArray();
                captured[0].Set(Host.KeyName, "edited after its capture, and longer than before");
                ZDOMan.instance.DestroyZDO(captured[1]);
                t.Host.Edit(5);
                t.Host.Spawn(3);
                t.Host.Destroy(3);
                mutated++;
            }
            t.Host.Frame();
        }
        // At least two frames must have carried mutations, or the test would not have exercised
        // the interleaving at all.
        Assert.True(mutated >= 2, $"mutations landed in {mutated} frame(s) of the walk");
        // The expected world is read right when the walk ends, before Wait lets the write finish.
        // The files must hold this state, not the one at the start of the walk.
        var expected = TestHost.Objects();
        var zones = TestHost.Zones();
        t.Host.Wait();
        Assert.Contains("AsyncSave: ZNet.SaveWorld returned in", t.Log);
        Assert.Contains("(async path)", t.Log);

        // Restart loads the world back from the files just written in the same folder.
        t.Restart();
        TestHost.AssertSameWorld(expected, TestHost.Objects());
        Assert.Equal(zones, TestHost.Zones());
    }

    [Fact]
    public void Autosave_WhileThePreviousWriteRuns_IsSkippedAndRetriedAMinuteLater()
    {
        using var t = new TestHost();
        TestHost.SlowSnapshots();
        t.Host.Spawn(3000);
        t.Host.Autosave();
        // The first write is still running on its thread when the second autosave arrives.
        Assert.True(ZNet.instance.m_saveThread.IsAlive);
        t.Host.Autosave();
        Assert.Contains("previous world save is still writing to disk - skipping this autosave, retrying in 60 s.", t.Log);
        // The skipped autosave sets the timer to the interval minus 60. With the interval at 1800
        // the timer reads 1740, so the next try comes 60 s later.
        Assert.Equal(Game.m_saveInterval - 60f, Game.instance.m_saveTimer);
    }

    [Fact]
    public void ManualSave_IsAsyncByDefault_AndVanillaAndJoinedWhenAsyncManualSavesIsOff()
    {
        using var t = new TestHost();
        Settings.Logging.Value = LogLevel.Detailed;
        t.Host.Spawn(500);
        t.Host.Save();
        Assert.True(SnapshotState.InProgress);
        Assert.Contains("manual save, downgraded to the async path - no Join", t.Log);
        t.Host.Wait();

        // With async manual saves off, the save runs the vanilla path and joins its thread. The
        // thread reference is therefore null once Save returns.
        Settings.AsyncManualSave.Value = false;
        t.Host.Edit(50);
        // Captured after the edits and before the synchronous save, so the loaded world must
        // include the 50 edits.
        var expected = TestHost.Objects();
        t.Host.Save();
        Assert.Null(ZNet.instance.m_saveThread);
        Assert.Contains("(sync path: vanilla PrepareSave + save thread Join)", t.Log);
        t.Restart();
        TestHost.AssertSameWorld(expected, TestHost.Objects());
    }

    [Fact]
    public void WorldSaveOff_TakesTheVanillaPath_AndTheWorldLoadsBackWhole()
    {
        using var t = new TestHost();
        // With the world save off, no snapshot starts. Both autosaves, the second after edits and
        // removals, go the vanilla way and still load back whole.
        Settings.WorldSaveEnabled.Value = false;
        t.Host.Spawn(800);
        t.Host.Autosave();
        Assert.False(SnapshotState.InProgress);
        t.Host.Wait();
        t.Host.Edit(40);
        t.Host.Destroy(10);
        t.Host.Autosave();
        t.Host.Wait();
        Assert.Contains("vanilla path (no snapshot)", t.Log);
        Assert.DoesNotContain("AsyncSave snapshot:", t.Log);
        var expected = TestHost.Objects();
        t.Restart();
        TestHost.AssertSameWorld(expected, TestHost.Objects());
    }

    [Fact]
    public void WorldLoad_PrewarmsTheSnapshotPools()
    {
        using var t = new TestHost();
        Settings.Logging.Value = LogLevel.Detailed;
        t.Host.Spawn(700);
        t.Host.Autosave();
        t.Host.Wait();
        t.Restart();
        // The count in the log is the 700 objects loaded on restart.
        Assert.Contains("AsyncSave: pre-warmed the snapshot for 700 ZDOs", t.Log);
    }

    [Fact]
    public void WorldWriteLog_ReportsObjectsChunkFilesDiskAndBackup()
    {
        using var t = new TestHost();
        Settings.Logging.Value = LogLevel.Detailed;
        // The backup interval is static, so it is saved here and restored in finally.
        var interval = ZNet.m_autoBackupInterval;
        try
        {
            t.Host.Spawn(600);
            // An interval of 0 makes the backup due on this save. The 1e9 below makes it not due,
            // giving the "no backup" line.
            ZNet.m_autoBackupInterval = 0;
            t.Host.Autosave();
            t.Host.Wait();
            // The file count is read from the mapping after the write, so the log line must report
            // the same number of chunk files.
            int files = ZDOMan.instance.m_chunkSaveMapping.Chunks.Count;
            Assert.Contains($"- 600 ZDOs, 0.0 MB across {files} chunk file(s), to local disk (vanilla backup check", t.Log);
            Assert.Contains("backup written;", t.Log);

            ZNet.m_autoBackupInterval = 1e9;
            t.Host.Edit(5);
            t.Host.Autosave();
            t.Host.Wait();
            Assert.Contains("no backup written;", t.Log);

            // A write that throws is reported, not passed over as a save that went through.
            var map = Path.Combine(t.WorldFolder, ChunkSaveMapping.MappingFile);
            File.Delete(map);
            Directory.CreateDirectory(map);
            t.Host.Edit(5);
            t.Host.Autosave();
            while (ZNet.instance.m_saveThread.IsAlive) t.Host.Frame();
            Directory.Delete(map);
            // The thrown write never reached the line that ends the save; ended here so the host
            // can close.
            ZDOMan.instance.m_endSave = new object();
            Assert.Contains("[Error  :Unity] UnauthorizedAccessException", t.Log);
        }
        finally
        {
            ZNet.m_autoBackupInterval = interval;
        }
    }

    [Fact]
    public void ZoneData_FromTheSnapshot_EqualsTheVanillaZoneDataByteForByte()
    {
        using var t = new TestHost();
        t.Host.Spawn(400);
        // An extra global key makes the zone data hold something that both paths must write.
        ZoneSystem.instance.m_globalKeys.Add("defeated_second");
        t.Host.Autosave();
        t.Host.Wait();
        var zones = Path.Combine(t.WorldFolder, "zones.dat");
        var fromSnapshot = File.ReadAllBytes(zones);

        Settings.WorldSaveEnabled.Value = false;
        t.Host.Autosave();
        t.Host.Wait();
        // The vanilla save overwrote the same zones.dat. It must match the snapshot's bytes
        // exactly.
        Assert.Equal(File.ReadAllBytes(zones), fromSnapshot);
    }

    // ---- the rules the world save rests on ----

    [Fact]
    public void AChunkEmptiedByRemovals_IsWrittenEmpty()
    {
        // An object at (9000, 9000) sits in a chunk of its own. After it is destroyed, the second
        // save must rewrite that chunk empty, or the restart would bring the object back.
        using var t = new TestHost();
        t.Host.Spawn(300);
        var lone = ZDOMan.instance.CreateNewZDO(new Vector3(9000f, 0f, 9000f), 5);
        t.Host.Autosave();
        t.Host.Wait();
        ZDOMan.instance.DestroyZDO(lone);
        t.Host.Autosave();
        t.Host.Wait();
        var expected = TestHost.Objects();
        t.Restart();
        TestHost.AssertSameWorld(expected, TestHost.Objects());
    }

    /// <summary>
    /// The centre of a cell that is 8 × 64 = 512 units wide. For example, cx = 2 gives (16 − 252) ×
    /// 64 = −15104, and cx = 0 gives −16128.
    /// </summary>
    private static Vector3 CellCenter(int cx, int cy) => new Vector3((cx * 8 - 252) * 64f, 0f, (cy * 8 - 252) * 64f);

    /// <summary>
    /// As the test shows, a size-1 chunk at (2,2) spans cells 2 to 3 on both axes. A size-0 chunk
    /// is a single cell.
    /// </summary>
    private static ZoneSystem.ChunkIndex Chunk(uint x, uint y, byte size) => ZoneSystem.ChunkIndexFromXY(x, y, size);

    [Fact]
    public void ChunkPartition_CoarsensBlocksAndSelects()
    {
        // The test builds its own ZDOMans; finally puts the shared instance back.
        var previous = ZDOMan.instance;
        try
        {
            var selected = new List<ZoneSystem.ChunkIndex>();
            // Coarsening: cells (2,2) and (3,3) fold into one size-1 chunk; the size-2 cell above
            // them does not take over, since its other three size-1 cells hold nothing.
            var zdoMan = new ZDOMan(1);
            zdoMan.CreateNewZDO(CellCenter(2, 2), 1);
            zdoMan.CreateNewZDO(CellCenter(3, 3), 1);
            ChunkPartition.Compute(zdoMan, selected, out int files, out int count);
            Assert.Equal(new[] { Chunk(2, 2, 1) }, selected);
            // One file holding both objects: files is 1 and count is 2.
            Assert.Equal((1, 2), (files, count));

            // The first row and column coarsen like any other.
            zdoMan = new ZDOMan(1);
            zdoMan.CreateNewZDO(CellCenter(0, 5), 1);
            zdoMan.CreateNewZDO(CellCenter(5, 0), 1);
            ChunkPartition.Compute(zdoMan, selected, out files, out _);
            // Cell (5,0) falls in the size-1 chunk at (4,0) and cell (0,5) in the one at (0,4).
            // These are the even corners, the same as anywhere else on the grid.
            Assert.Equal(new[] { Chunk(4, 0, 1), Chunk(0, 4, 1) }, selected);

            // A mapping that holds a finer chunk blocks the takeover.
            zdoMan = new ZDOMan(1);
            zdoMan.CreateNewZDO(CellCenter(2, 2), 1);
            zdoMan.CreateNewZDO(CellCenter(3, 3), 1);
            // The mapping already holds the finer chunk (2,2,0). So both cells stay at size 0 and
            // each gets its own chunk.
            zdoMan.m_chunkSaveMapping.Chunks[Chunk(2, 2, 0)] = new ChunkSaveMapping.ChunkInfo { m_numZDOs = 1 };
            ChunkPartition.Compute(zdoMan, selected, out files, out _);
            Assert.Equal(new[] { Chunk(2, 2, 0), Chunk(3, 3, 0) }, selected);

            // Saved and clean: not selected; dirty again: selected; never saved: selected.
            zdoMan.m_chunkSaveMapping.Chunks[Chunk(3, 3, 0)] = new ChunkSaveMapping.ChunkInfo { m_numZDOs = 1 };
            // With (3,3) recorded as saved and the dirty set cleared, no chunk needs writing.
            zdoMan.m_dirtyChunks[0].Clear();
            ChunkPartition.Compute(zdoMan, selected, out _, out _);
            Assert.Empty(selected);
            // Setting a value on the object at (3,3) marks its chunk dirty. The object at (9,9)
            // was never saved, so its size-1 chunk (8,8) is selected as well.
            zdoMan.m_objectsBySector[zdoMan.m_objectsByID.Values.First(z => z.m_position == CellCenter(3, 3)).GetSectorIndex().Sector][0].Set(5, 1);
            zdoMan.CreateNewZDO(CellCenter(9, 9), 1);
            ChunkPartition.Compute(zdoMan, selected, out _, out _);
            Assert.Equal(new[] { Chunk(3, 3, 0), Chunk(8, 8, 1) }, selected);
        }
        finally
        {
            ZDOMan.instance = previous;
        }
    }

    [Fact]
    public void SliceBudget_YieldsOnASmallBudget_RunsLongerInRush_AndNeverUnsliced()
    {
        bool SpinUntilYield(ref SliceBudget budget, int max, out int steps)
        {
            budget.BeginSlice();
            for (steps = 1; steps <= max; steps++)
            {
                Thread.SpinWait(200);
                if (budget.Step()) return true;
            }
            return false;
        }

        // A 1 ms budget with no rush and slicing on. The yield comes only on a step count that is
        // a multiple of 32, so the clock is read only every 32 steps.
        var small = SliceBudget.Create(1, false, 0.25f, false);
        Assert.True(SpinUntilYield(ref small, 1_000_000, out int n));
        Assert.Equal(0, n % 32);

        // Even with a 33 ms budget and no work per step, the slice yields before 50,000 steps.
        // This shows a step cap that holds alongside the clock.
        var capped = SliceBudget.Create(33, false, 0.25f, false);
        capped.BeginSlice();
        int k = 0;
        while (!capped.Step()) k++;
        Assert.True(k < 50_000);

        try
        {
            // Rush is static, so finally clears it. Under rush, the first 60,000 steps never
            // yield, yet the slice still ends later.
            SliceBudget.Rush = true;
            var rushed = SliceBudget.Create(1, true, 0.25f, false);
            rushed.BeginSlice();
            for (int i = 0; i < 60_000; i++) Assert.False(rushed.Step());
            Assert.True(SpinUntilYield(ref rushed, 10_000_000, out _));
        }
        finally
        {
            SliceBudget.Rush = false;
        }

        // With the last argument true, Step never asks to yield within 100,000 spun steps.
        var unsliced = SliceBudget.Create(1, true, 0.25f, true);
        Assert.False(SpinUntilYield(ref unsliced, 100_000, out _));
    }

    [Fact]
    public void VisitedSet_GrowsKeepingEveryIndex_AndClearEmptiesIt()
    {
        var set = new VisitedSet(16);
        int capacity = set.Capacity;
        // Seven user ids over 5000 adds force several growths. Each new id returns true, and
        // (3,10) was already added when i was 10, since 10 % 7 = 3.
        for (int i = 0; i < 5000; i++) Assert.True(set.Add(new ZDOID(i % 7, (uint)i), i));
        Assert.True(set.Capacity > capacity);
        Assert.False(set.Add(new ZDOID(3, 10), 99));
        for (int i = 0; i < 5000; i++)
        {
            Assert.True(set.TryGetIndex(new ZDOID(i % 7, (uint)i), out int index));
            Assert.Equal(i, index);
        }
        // After Clear, the old id is gone and can be added again with a new index.
        set.Clear();
        Assert.Equal(0, set.Count);
        Assert.False(set.TryGetIndex(new ZDOID(3, 10), out _));
        Assert.True(set.Add(new ZDOID(3, 10), 7));
        Assert.True(set.TryGetIndex(new ZDOID(3, 10), out int again) && again == 7);
    }

    [Fact]
    public void SnapshotBuffer_GrowsByBlocks_AndNoRecordStraddlesOne()
    {
        var zdos = Enumerable.Range(1, 6).Select(i => new ZDO
        {
            m_uid = new ZDOID(-77, (uint)i), m_position = new Vector3(i, i, i), m_prefab = i, m_dataFlags = 4,
        }).ToList();
        try
        {
            // Strings of 10 to 60 characters against 100-byte blocks make the buffer open new
            // blocks. Every record must still lie whole inside one block.
            foreach (var zdo in zdos) ZDOExtraData.Set(ZDOExtraData.s_strings, zdo.m_uid, 1, new string('s', 10 * (int)zdo.m_uid.ID));
            var buffer = new SnapshotBuffer(100);
            long total = 0;
            foreach (var zdo in zdos)
            {
                int length = ZdoSerializer.Write(zdo, buffer, out int block, out int offset);
                Assert.True(offset + length <= buffer.BlockAt(block).Length);
                Assert.Equal(LoadTests.Save(zdo), buffer.BlockAt(block).Skip(offset).Take(length).ToArray());
                total += length;
            }
            Assert.True(buffer.BlockCount > 1);
            Assert.Equal(total, buffer.TotalBytes);
        }
        finally
        {
            foreach (var zdo in zdos) ZDOExtraData.Release(zdo.m_uid);
        }
    }

    /// <summary>
    /// A one-shot flag. The prefix throws once and clears it, so the vanilla fallback and later
    /// saves call Compute normally.
    /// </summary>
    private static bool s_failWalk;

    private static void FailingPartition()
    {
        if (!s_failWalk) return;
        s_failWalk = false;
        throw new InvalidOperationException("test: the walk failed");
    }

    [Fact]
    public void SnapshotWalkThatThrows_FallsBackToTheVanillaSave()
    {
        using var t = new TestHost();
        // A separate Harmony id, so UnpatchAll in finally removes only this test's patch and
        // leaves the plug-in's own patches in place.
        var harmony = new Harmony("test.failing-walk");
        try
        {
            harmony.Patch(AccessTools.Method(typeof(ChunkPartition), nameof(ChunkPartition.Compute)),
                prefix: new HarmonyMethod(typeof(WorldSaveTests), nameof(FailingPartition)));
            t.Host.Spawn(600);
            s_failWalk = true;
            t.Host.Autosave();
            t.Host.Wait();
            var expected = TestHost.Objects();
            Assert.Contains("snapshot walk threw, falling back to the vanilla save path", t.Log);
            Assert.Contains("vanilla path (no snapshot)", t.Log);
            t.Restart();
            TestHost.AssertSameWorld(expected, TestHost.Objects());
        }
        finally
        {
            s_failWalk = false;
            harmony.UnpatchAll("test.failing-walk");
        }
    }
}
