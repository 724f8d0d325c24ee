namespace DorleLix.Modules.Shared.Services.Camera;

/// <summary>
/// Coordinates the two independent wishes about detection — a user wanting to pause it, and a
/// capture that needs it running.
/// </summary>
/// <remarks>
/// Overlapping captures each take a balanced hold, so one capture finishing cannot pause the run
/// under another that is still going. The user's pause takes effect once no hold remains.
/// </remarks>
public sealed class DetectionPauseArbiter
{
    private readonly Action<bool> _apply;
    private bool _pauseRequested;
    private int _runningHolds;
    private readonly object _lock = new();

    public DetectionPauseArbiter(Action<bool> apply) => _apply = apply;

    /// <summary>Whether the run is paused: a pause was requested and no hold is active.</summary>
    public bool IsPaused { get { lock (_lock) { return Effective; } } }

    /// <summary>
    /// Example: a pause requested under two holds keeps running, and takes effect when the second
    /// hold is released.
    /// </summary>
    private bool Effective => _pauseRequested && _runningHolds == 0;

    // The decision and what it is applied to are taken together, so two racing calls cannot
    // deliver an earlier run decision after a later one.
    public void Pause() => Update(() => _pauseRequested = true);
    public void Resume() => Update(() => _pauseRequested = false);

    /// <summary>
    /// Keeps the run going until the returned handle is released; released from a <c>finally</c> so
    /// a capture that throws still hands detection back.
    /// </summary>
    public IDisposable HoldRunning()
    {
        Update(() => _runningHolds++);
        return new Release(() => Update(() => _runningHolds--));
    }

    private void Update(Action change)
    {
        lock (_lock)
        {
            change();
            // Applied on every change, even when the result is unchanged, and while the lock is
            // held, so a slow callback blocks other callers.
            _apply(Effective);
        }
    }

    private sealed class Release : IDisposable
    {
        private Action? _release;
        public Release(Action release) => _release = release;
        /// <summary>
        /// Swapping in null makes a second Dispose do nothing, so one handle can release its hold
        /// only once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
