using System.Diagnostics;

namespace AsyncSave.Snapshot
{
    /// <summary>
    /// Per-Update time budget for the capture slices. In adaptive mode the cost of a frame
    /// without our slice is tracked as an EMA; the target frame time is that cost plus the
    /// headroom, held at the refresh interval, and the slice gets the difference, clamped
    /// between MinBudgetMs and the configured budget.
    /// </summary>
    internal struct SliceBudget
    {
        private const int PollMask = 31;
        private const float Alpha = 0.25f;
        private const float MinBudgetMs = 0.25f;
        private const float DefaultTargetFrameMs = 1000f / 60f;
        private const int MaxPerSlice = 50000;

        /// <summary>
        /// When set, every budget switches to the fixed rush budget with no per-slice block cap.
        /// </summary>
        public static bool Rush;

        private const float RushBudgetMs = 50f;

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

        public static SliceBudget Create(int budgetMs, bool adaptive, float headroom,
            bool unsliced)
        {
            long budgetTicks = unsliced
                ? long.MaxValue
                : (long)(Stopwatch.Frequency * (budgetMs / 1000.0));
            if (budgetTicks < 1) { budgetTicks = 1; }
            SliceBudget s = new SliceBudget();
            s._budgetTicks = budgetTicks;
            s._maxPerSlice = unsliced ? int.MaxValue : MaxPerSlice;
            s._unsliced = unsliced;
            s._sliceStart = Stopwatch.GetTimestamp();
            s._adaptive = adaptive && !unsliced;
            s._maxBudgetMs = budgetMs;
            s._headroom = headroom;
            float cap = DetectTargetFrameMs();
            s._capTargetMs = cap;
            s._targetFrameMs = cap;
            s._baseFrameEmaMs = -1f;
            s._lastBudgetMs = budgetMs;
            s._ticksPerMs = Stopwatch.Frequency / 1000f;
            if (Rush)
            {
                s.ApplyRush();
            }
            return s;
        }

        private void ApplyRush()
        {
            if (_unsliced || _rushed) { return; }
            _rushed = true;
            _adaptive = false;
            _maxPerSlice = int.MaxValue;
            _budgetTicks = (long)(RushBudgetMs * _ticksPerMs);
            _lastBudgetMs = RushBudgetMs;
        }

        /// <summary>Counts one block and tells whether the slice should end: at the block cap,
        /// or once the budget is spent, with the clock read only every 32 blocks.</summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public bool Step()
        {
            int c = ++_inSlice;
            if (c >= _maxPerSlice) { return true; }
            if ((c & PollMask) != 0) { return false; }
            return Stopwatch.GetTimestamp() - _sliceStart >= _budgetTicks;
        }

        public void EndSlice()
        {
            long elapsed = Stopwatch.GetTimestamp() - _sliceStart;
            if (elapsed > _worstTicks) { _worstTicks = elapsed; }
            _lastSliceMs = elapsed / _ticksPerMs;
            _blocks++;
        }

        /// <summary>Called at the top of every Update(). Recomputes the adaptive budget from the
        /// last frame time minus the last slice, and never lets it drop below MinBudgetMs.</summary>
        public void BeginSlice()
        {
            if (Rush)
            {
                ApplyRush();
            }
            if (_adaptive)
            {
                float dt = UnityEngine.Time.unscaledDeltaTime;
                float estimate = dt * 1000 - _lastSliceMs;
                if (estimate < 0) { estimate = 0; }
                _baseFrameEmaMs = _baseFrameEmaMs < 0
                    ? estimate
                    : _baseFrameEmaMs + (estimate - _baseFrameEmaMs) * Alpha;
                float target = _baseFrameEmaMs * (1 + _headroom);
                // Hold at the refresh interval instead of growing past it with a slow source frame.
                if (target > _capTargetMs) { target = _capTargetMs; }
                _targetFrameMs = target;
                float budget = target - _baseFrameEmaMs;
                if (budget > _maxBudgetMs) { budget = _maxBudgetMs; }
                if (budget < MinBudgetMs) { budget = MinBudgetMs; }
                _lastBudgetMs = budget;
                _budgetTicks = (long)(budget * _ticksPerMs);
                if (_budgetTicks < 1) { _budgetTicks = 1; }
            }
            _inSlice = 0;
            _sliceStart = Stopwatch.GetTimestamp();
        }

        public float WorstBlockMs { get { return _worstTicks / _ticksPerMs; } }
        public int Blocks { get { return _blocks; } }
        /// <summary>Estimated frame cost without our slice. 0 until the first adaptive update,
        /// and always 0 for a fixed budget.</summary>
        public float BaseFrameMs { get { return _baseFrameEmaMs < 0 ? 0 : _baseFrameEmaMs; } }
        /// <summary>Frame time the controller is aiming at right now.</summary>
        public float TargetFrameMs { get { return _targetFrameMs; } }
        /// <summary>Refresh interval detected at construction - the target's ceiling.</summary>
        public float CapTargetMs { get { return _capTargetMs; } }
        /// <summary>Budget of the last slice, so the log can show adaptation instead of only its anchor.</summary>
        public float LastBudgetMs { get { return _lastBudgetMs; } }

        /// <summary>Reads how long one full source frame takes. targetFrameRate wins over
        /// vSyncCount; with vsync the refresh rate ratio of the current resolution is used.</summary>
        private static float DetectTargetFrameMs()
        {
            int tf = UnityEngine.Application.targetFrameRate;
            if (tf > 0) { return 1000f / tf; }
            int vsync = UnityEngine.QualitySettings.vSyncCount;
            if (vsync > 0)
            {
                double r = UnityEngine.Screen.currentResolution.refreshRateRatio.value;
                if (r > 1) { return (float)(1000.0 * vsync / r); }
            }
            return DefaultTargetFrameMs;
        }
    }
}
