/*
 * Decides when a loop over snapshot entries should yield the main thread. Create sets the initial
 * budget. BeginSlice resets the count and start time and, when adaptive, recomputes the budget.
 * Step is called once per entry and returns true when the slice should yield. EndSlice records the
 * slice's length, which the next BeginSlice subtracts from the frame time. It is a mutable struct,
 * so every call must go through one stored variable; calls made on a copy lose their state.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace AsyncSave.Snapshot;

/// <summary>
/// Wall-time budget for processing snapshot entries in slices across frames, so the work
/// completes without one long main-thread block.
///
/// <para>The clock is polled every 32 entries. When adaptive, each slice's budget follows a
/// moving average of the game's own frame time, padded by the headroom factor and capped at
/// the detected target frame time and the configured budget.</para>
/// </summary>
internal struct SliceBudget
{
    private const int PollMask = 31;
    /// <summary>
    /// Weight of each new frame reading: 0.25 moves the average a quarter of the way toward the
    /// reading.
    /// </summary>
    private const float Alpha = 0.25f;
    private const float MinBudgetMs = 0.25f;
    private const float DefaultTargetFrameMs = 1000f / 60f;
    /// <summary>
    /// Entry cap per slice outside rush and unsliced mode. It ends a slice even between clock
    /// polls.
    /// </summary>
    private const int MaxPerSlice = 50_000;

    /// <summary>When set, slices run with a fixed larger budget and no entry cap.</summary>
    public static bool Rush;
    private const float RushBudgetMs = 50f;   // Rush's per-slice ceiling

    private long _budgetTicks;
    private int _maxPerSlice;
    private bool _unsliced;
    private bool _rushed;
    private int _inSlice;
    private long _sliceStart;
    private long _worstTicks;
    private int _blocks;

    private bool _adaptive;
    private float _maxBudgetMs;
    private float _headroom;
    private float _capTargetMs;

    private float _targetFrameMs;
    private float _baseFrameEmaMs;
    private float _lastSliceMs;
    private float _lastBudgetMs;
    private float _ticksPerMs;

    #region Construction

    public static SliceBudget Create(int budgetMs, bool adaptive, float headroom, bool unsliced)
    {
        // Unsliced disables the time check with long.MaxValue. Otherwise, e.g. 4 ms at a Stopwatch
        // frequency of 10,000,000 gives 40,000 ticks, and a 0 ms budget is lifted to 1 tick.
        var budgetTicks = unsliced
            ? long.MaxValue
            : (long)(Stopwatch.Frequency * (budgetMs / 1000.0));
        if (budgetTicks < 1) budgetTicks = 1;

        var detected = DetectTargetFrameMs();
        var b = new SliceBudget
        {
            _budgetTicks = budgetTicks,
            _maxPerSlice = unsliced ? int.MaxValue : MaxPerSlice,
            _unsliced = unsliced,
            _sliceStart = Stopwatch.GetTimestamp(),
            _adaptive = adaptive && !unsliced,
            _maxBudgetMs = budgetMs,
            _headroom = headroom,
            _capTargetMs = detected,
            _targetFrameMs = detected,
            _baseFrameEmaMs = -1f,          // unseeded; first reading adopted outright
            _lastBudgetMs = budgetMs,
            _ticksPerMs = Stopwatch.Frequency / 1000.0f,
        };

        // Apply Rush at creation as well, since the first slice may open before BeginSlice runs.
        if (Rush) b.ApplyRush();
        return b;
    }

    private void ApplyRush()
    {
        // Unsliced budgets are left as they are, and _rushed makes the repeat calls from each
        // BeginSlice do nothing.
        if (_unsliced || _rushed) return;
        _rushed = true;
        _adaptive = false;                  // never relax a deliberate rush
        _maxPerSlice = int.MaxValue;
        // E.g. at 10,000 ticks per ms this is 500,000 ticks.
        _budgetTicks = (long)(RushBudgetMs * _ticksPerMs);
        _lastBudgetMs = RushBudgetMs;
    }

    #endregion

    #region Per-block protocol

    /// <summary>True when this slice's entry cap or time budget is spent and the block should
    /// release the main thread. The clock is polled only every 32 entries.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Step()
    {
        // The cap is checked on every call, so e.g. entry 50,000 ends the slice whatever the clock
        // says.
        if (++_inSlice >= _maxPerSlice) return true;
        return (_inSlice & PollMask) == 0 && Stopwatch.GetTimestamp() - _sliceStart >= _budgetTicks;
    }

    /// <summary>Starts a slice; when adaptive, sets its budget from the measured game frame
    /// time.</summary>
    public void BeginSlice()
    {
        if (Rush) ApplyRush();

        // E.g. a 16 ms frame whose previous slice took 2 ms gives game = 14. An average of 10 then
        // becomes 11, a headroom of 0.2 pads it to 13.2 (under a 16.67 cap), and the slice is 2.2
        // ms. That is then clamped between 0.25 ms and the configured budget.
        if (_adaptive)
        {
            // The game's own share of the last frame, excluding the previous slice.
            var game = Time.unscaledDeltaTime * 1000f - _lastSliceMs;
            // A slice longer than the reported frame would otherwise make this negative.
            if (game < 0f) game = 0f;
            _baseFrameEmaMs = _baseFrameEmaMs < 0f
                ? game
                : _baseFrameEmaMs + (game - _baseFrameEmaMs) * Alpha;

            // Pad the base frame by the headroom, never above the detected target frame time.
            var adapt = _baseFrameEmaMs * (1f + _headroom);
            // Once the average reaches the cap, cap minus base is zero or negative, and the floor
            // below lifts it to 0.25 ms.
            if (adapt > _capTargetMs) adapt = _capTargetMs;
            _targetFrameMs = adapt;
            var slice = adapt - _baseFrameEmaMs;
            if (slice > _maxBudgetMs) slice = _maxBudgetMs;
            if (slice < MinBudgetMs) slice = MinBudgetMs;
            _lastBudgetMs = slice;
            _budgetTicks = (long)(slice * _ticksPerMs);
            if (_budgetTicks < 1) _budgetTicks = 1;
        }
        // Step then counts and times from this slice only.
        _inSlice = 0;
        _sliceStart = Stopwatch.GetTimestamp();
    }

    public void EndSlice()
    {
        var ticks = Stopwatch.GetTimestamp() - _sliceStart;
        if (ticks > _worstTicks) _worstTicks = ticks;
        // Kept for the next BeginSlice, which subtracts it from the frame time to estimate the
        // game's own share.
        _lastSliceMs = ticks / _ticksPerMs;
        _blocks++;
    }

    #endregion

    #region Detection and readouts

    /// <summary>Target frame time from <c>Application.targetFrameRate</c>, then from the vSync
    /// count and the display refresh rate, else 60 Hz.</summary>
    private static float DetectTargetFrameMs()
    {
        // E.g. a target rate of 144 gives 6.94 ms. With no target, vSync 2 on a 60 Hz display
        // gives 33.3 ms. A refresh rate of 1 or less falls through to 60 Hz.
        var rate = Application.targetFrameRate;
        if (rate > 0) return 1000f / rate;
        var vsync = QualitySettings.vSyncCount;
        if (vsync > 0)
        {
            var refresh = Screen.currentResolution.refreshRateRatio.value;
            if (refresh > 1) return (float)(1000.0 * vsync / refresh);
        }
        return DefaultTargetFrameMs;
    }

    /// <summary>Longest slice so far, in milliseconds.</summary>
    public float WorstBlockMs => _worstTicks / _ticksPerMs;
    public int Blocks => _blocks;
    public float BaseFrameMs => _baseFrameEmaMs < 0f ? 0f : _baseFrameEmaMs;
    public float TargetFrameMs => _targetFrameMs;

    /// <summary>The detected target frame time, as-is.</summary>
    public float CapTargetMs => _capTargetMs;

    /// <summary>The budget of the most recent slice, in milliseconds.</summary>
    public float LastBudgetMs => _lastBudgetMs;

    #endregion
}
