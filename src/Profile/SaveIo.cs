using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using AsyncSave.Config;
using AsyncSave.Util;

namespace AsyncSave.Profile;

/// <summary>
/// The one thread that writes <c>.fch</c> files, one at a time, oldest first.
/// </summary>
/// <remarks>
/// Every job runs under <see cref="Gate"/>.
/// </remarks>
internal static class SaveIo
{
    public static readonly object Gate = new object();

    private static readonly Queue<Action> _queue = new Queue<Action>();
    private static readonly object _queueLock = new object();
    private static Thread _worker;
    private static bool _running;

    /// <summary>Jobs queued or executing. Jobs never enqueue jobs, so zero means quiescent.</summary>
    private static int _pending;

    public static bool Busy => Volatile.Read(ref _pending) > 0;
    public static void Start()
    {
        if (_worker != null) return;
        _running = true;
        _worker = new Thread(WorkerLoop) { Name = "AsyncSave.SaveIo", IsBackground = true };
        _worker.Start();
    }
    /// <summary>
    /// Stop the thread after the queue empties, and wait for it.
    /// </summary>
    /// <remarks>
    /// Bounded so a hung job cannot hang shutdown.
    /// </remarks>
    public static void Stop()
    {
        if (_worker == null) return;
        Drain();
        lock (_queueLock)
        {
            _running = false;
            Monitor.PulseAll(_queueLock);
        }
        _worker.Join(5000);
        _worker = null;
    }

    public static void Enqueue(Action job)
    {
        Interlocked.Increment(ref _pending);
        lock (_queueLock)
        {
            _queue.Enqueue(job);
            Monitor.Pulse(_queueLock);
        }
    }

    /// <summary>Longest <see cref="Drain"/> waits.</summary>
    private const int DrainTimeoutMs = 10_000;

    /// <summary>
    /// Blocks until every job queued so far has finished. Returns false on timeout.
    /// </summary>
    public static bool Drain()
    {
        if (Volatile.Read(ref _pending) == 0) return true;

        var sw = Stopwatch.StartNew();
        while (Volatile.Read(ref _pending) > 0)
        {
            // Bounded so a hung job cannot hang shutdown.
            if (sw.ElapsedMilliseconds >= DrainTimeoutMs)
            {
                Log.Error($"AsyncSave: character save worker did not finish within {DrainTimeoutMs} ms " +
                          $"({Volatile.Read(ref _pending)} job(s) outstanding). Giving up rather than " +
                          "hanging shutdown - the character file may be a save behind.");
                return false;
            }
            Thread.Sleep(1);
        }

        if (Settings.Logging.Value >= LogLevel.Debug)
            Log.Info($"AsyncSave: drained the character save worker in {sw.ElapsedMilliseconds} ms.");
        return true;
    }
    private static void WorkerLoop()
    {
        while (true)
        {
            Action job;
            lock (_queueLock)
            {
                while (_running && _queue.Count == 0)
                    Monitor.Wait(_queueLock);

                if (!_running && _queue.Count == 0) break;
                job = _queue.Dequeue();
            }

            try
            {
                // One job at a time, under the shared gate.
                lock (Gate) job();
            }
            catch (Exception e)
            {
                Log.Error($"AsyncSave: character save job failed: {e}");
            }
            finally { Interlocked.Decrement(ref _pending); }
        }
    }
}
