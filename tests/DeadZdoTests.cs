/*
 * Pruning the table of destroyed objects from the plug-in's Update, and the rules it keeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AsyncSave.Config;
using AsyncSave.Patches;
using AsyncSave.Snapshot;
using Xunit;

public class DeadZdoTests
{
    /// <summary>
    /// Moves the network clock by the given seconds, backwards for a negative count, without
    /// running a frame.
    /// </summary>
    private static void Advance(int seconds) => ZNet.instance.m_netTime = ZNet.instance.m_netTime.AddSeconds(seconds);

    /// <summary>
    /// Reads the pruner's private static _queue by reflection, as a non-generic ICollection, for
    /// its length.
    /// </summary>
    private static int Queued() =>
        ((System.Collections.ICollection)typeof(DeadZdoPruner).GetField("_queue", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Count;

    [Fact]
    public void DeadRecords_ArePrunedOnceOlderThanTheirLifetime_UnlessPruningIsOff()
    {
        using var t = new TestHost();
        t.Host.Paced = false;
        t.Host.Spawn(200);
        t.Host.Destroy(30);
        var dead = ZDOMan.instance.m_deadZDOs;
        Assert.Equal(30, dead.Count);
        // After 50 seconds all 30 records are kept and after 61 they are gone, so the lifetime
        // lies between those two ages.
        t.Host.Frames(10);
        Advance(50);
        t.Host.Frames(1);
        Assert.Equal(30, dead.Count);
        Advance(11);
        t.Host.Frames(1);
        Assert.Empty(dead);

        Settings.DeadZdoPruning.Value = false;
        t.Host.Destroy(10);
        Advance(3600);
        t.Host.Frames(2);
        Assert.Equal(10, dead.Count);
    }

    [Fact]
    public void Pruning_IsCappedPerFrame_KeepsRewrittenEntries_PausesWhenTimeGoesBack_AndForgetsOnLoad()
    {
        using var t = new TestHost();
        t.Host.Paced = false;
        t.Host.Spawn(3000);
        var dead = ZDOMan.instance.m_deadZDOs;

        // At most 2000 entries a frame, 256 while a snapshot runs.
        t.Host.Destroy(2400);
        Advance(61);
        t.Host.Frames(1);
        // 2400 destroyed minus the 2000-a-frame cap leaves 400; with a snapshot running the cap is
        // 256, so 400 − 256 = 144 remain.
        Assert.Equal(400, dead.Count);
        ZNet.instance.Save(false);
        Assert.True(SnapshotState.InProgress);
        t.Host.Frames(1);
        Assert.Equal(144, dead.Count);
        t.Host.Wait();
        t.Host.Frames(1);
        Assert.Empty(dead);

        // An entry rewritten since (the object destroyed again) is kept.
        t.Host.Destroy(2);
        var rewritten = dead.Keys.First();
        Advance(30);
        // Rewriting the timestamp 30 seconds in restarts its age: 31 seconds later it is 31
        // seconds old and kept, while the other record, at 61 seconds, is pruned.
        dead[rewritten] = ZNet.instance.GetTime().Ticks;
        Advance(31);
        t.Host.Frames(1);
        Assert.Equal(new[] { rewritten }, dead.Keys.ToArray());

        // Network time going backwards pauses pruning, with one warning.
        t.Host.Destroy(3);
        Advance(-600);
        t.Host.Frames(3);
        // The 3 new records join the rewritten one, and none is pruned across three frames, with
        // only one warning logged.
        Assert.Equal(4, dead.Count);
        Assert.Single(t.Log.Split('\n'), l => l.Contains("network time moved backwards"));

        // A world load clears the queue.
        Assert.True(Queued() > 0);
        t.Host.Autosave();
        t.Host.Wait();
        // Loading chunks from the world folder is the world load that must empty the queue.
        ZDOMan.instance.LoadChunks(t.WorldFolder + "/");
        Assert.Equal(0, Queued());
    }
}
