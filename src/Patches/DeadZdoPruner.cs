using System;
using System.Collections.Generic;
using AsyncSave.Config;
using AsyncSave.Util;
using AsyncSave.Snapshot;
using HarmonyLib;
using UnityEngine;

namespace AsyncSave.Patches;

/// <summary>
/// Dead-ZDO prune queue: drops <see cref="ZDOMan.m_deadZDOs"/> entries older than their TTL.
/// </summary>
internal static class DeadZdoPruner
{
    private struct Entry
    {
        public ZDOID Uid;
        public long Ticks;
    }
    private static readonly Queue<Entry> _queue = new Queue<Entry>();
    public static void Record(ZDOID uid, long ticks)
        => _queue.Enqueue(new Entry { Uid = uid, Ticks = ticks });
    public static void Clear()
    {
        _queue.Clear();
        _warnedBackwards = false;
    }
    private static bool _warnedBackwards;
    /// <summary>Removal cap per Update frame.</summary>
    private const int MaxRemovalsPerPump = 2000;
    /// <summary>
    /// Lower cap per Update while a snapshot is running. The queue still
    /// drains over a few frames; expiries are backlog, never urgent.
    /// </summary>
    private const int MaxRemovalsDuringSnapshot = 256;
    public static void Pump()
    {
        if (_queue.Count == 0) return;
        if (!Settings.DeadZdoPruning.Value) return;

        var zdoMan = ZDOMan.instance;
        var world = ZNet.instance;
        if (zdoMan == null || world == null) return;

        long now = world.GetTime().Ticks;
        long ttl = Settings.DeadZdoTtlSeconds.Value * TimeSpan.TicksPerSecond;
        var dead = zdoMan.m_deadZDOs;

        int maxThisFrame = SnapshotState.InProgress ? MaxRemovalsDuringSnapshot : MaxRemovalsPerPump;
        int removed = 0;
        int inspected = 0;
        while (_queue.Count > 0 && inspected < maxThisFrame)
        {
            var entry = _queue.Peek();
            long age = now - entry.Ticks;

            if (age < 0)
            {
                if (!_warnedBackwards)
                {
                    _warnedBackwards = true;
                    Log.Warn("AsyncSave: network time moved backwards, so dead-ZDO pruning is paused until it catches up. Harmless - this is vanilla behaviour - but the dead-ZDO table will grow in the meantime.");
                }
                return;
            }
            if (age <= ttl) break;   // sorted by insertion, so nothing queued behind it is expired either

            _queue.Dequeue();
            ++inspected;

            if (dead.TryGetValue(entry.Uid, out long current) && current == entry.Ticks)
            {
                dead.Remove(entry.Uid);
                ++removed;
            }
        }

        if (removed > 0 && Settings.LogTimings)
            Log.Debug($"AsyncSave dead-ZDO prune: removed={removed} remaining={dead.Count} queued={_queue.Count} ttl={Settings.DeadZdoTtlSeconds.Value}s");
    }
    /// <summary>
    /// Queues the <c>m_deadZDOs</c> entry present for the uid after <c>HandleDestroyedZDO</c>.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO))]
    internal static class HandleDestroyedZdoPrunerPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ZDOMan __instance, ZDOID uid)
        {
            if (!__instance.m_deadZDOs.TryGetValue(uid, out long ticks)) return;
            Record(uid, ticks);
        }
    }
    /// <summary>
    /// A freshly loaded world must start with an empty queue.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Load))]
    internal static class ZdoManLoadPrunerPatch
    {
        [HarmonyPostfix]
        private static void Postfix() => Clear();
    }
    /// <summary>
    /// Clears the queue after <c>LoadChunks</c> as well.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.LoadChunks))]
    internal static class ZdoManLoadChunksPrunerPatch
    {
        [HarmonyPostfix]
        private static void Postfix() => Clear();
    }
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ShutDown))]
    internal static class ZdoManShutDownPrunerPatch
    {
        [HarmonyPostfix]
        private static void Postfix() => Clear();
    }
}
