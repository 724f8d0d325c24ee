/*
 * Keeps a running galvo framing pass in step with the G-Code. Started and Stop record state under
 * one lock, and NotifyGcodeChangedAsync runs at most one refresh loop at a time. Each pass
 * restarts only when the prepared target's fingerprint differs from the running one. A generation
 * counter, bumped by Started and Stop, lets a pass detect afterwards that it was overtaken.
 */
namespace DorleLix.Modules.Galvo.Pages.Gcode;

/// <summary>
/// Serialises framing restarts when the G-Code changes: overlapping notifications are
/// coalesced into one more pass, and a restart overtaken by a stop is undone.
/// </summary>
internal sealed class GalvoFrameRefresher
{
    private readonly object _gate = new();
    private readonly Func<GalvoFrameTarget?> _prepareTarget;
    private readonly Func<string, Task<bool>> _restartAsync;
    private readonly Func<Task> _stopAsync;
    private readonly Func<bool> _canRefresh;

    private bool _isActive;
    private bool _isRefreshing;
    private bool _refreshPending;
    /// <summary>
    /// Incremented by Started and Stop. A refresh pass captures it before restarting and writes
    /// back state only if it is still unchanged afterwards.
    /// </summary>
    private int _generation;
    private string? _runningFingerprint;

    public GalvoFrameRefresher(
        Func<GalvoFrameTarget?> prepareTarget,
        Func<string, Task<bool>> restartAsync,
        Func<Task> stopAsync,
        Func<bool>? canRefresh = null)
    {
        _prepareTarget = prepareTarget;
        _restartAsync = restartAsync;
        _stopAsync = stopAsync;
        _canRefresh = canRefresh ?? (() => true);
    }

    public bool IsActive
    {
        get
        {
            lock (_gate)
                return _isActive;
        }
    }

    /// <summary>
    /// Records a successful start and invalidates any restart still in flight.
    /// </summary>
    public void Started(GalvoFrameTarget target)
    {
        lock (_gate)
        {
            _generation++;
            _isActive = true;
            _refreshPending = false;
            _runningFingerprint = target.Fingerprint;
        }
    }

    /// <summary>
    /// Marks framing as stopped and invalidates any restart still in flight.
    /// </summary>
    public void Stop()
    {
        lock (_gate)
        {
            _generation++;
            _isActive = false;
            _refreshPending = false;
            _runningFingerprint = null;
        }
    }

    public async Task NotifyGcodeChangedAsync()
    {
        lock (_gate)
        {
            if (!_isActive)
                return;

            if (_isRefreshing)
            {
                // A loop is already running, so this change is folded into one more pass of that
                // loop instead of starting a second concurrent restart.
                _refreshPending = true;

                return;
            }

            _isRefreshing = true;
        }

        try
        {
            while (true)
            {
                int generation;
                string? runningFingerprint;

                lock (_gate)
                {
                    // Cleared before the fingerprint is read, so a notification arriving during
                    // the await below sets it again and causes another iteration.
                    _refreshPending = false;

                    if (!_isActive)
                        return;

                    generation = _generation;
                    runningFingerprint = _runningFingerprint;
                }

                await RefreshOnceAsync(generation, runningFingerprint);

                lock (_gate)
                {
                    // Loops again only if a notification came in during the pass and framing is
                    // still active; because Started and Stop clear the pending flag, they end the
                    // loop.
                    if (!_refreshPending || !_isActive)
                        return;
                }
            }
        }
        finally
        {
            lock (_gate)
                _isRefreshing = false;
        }
    }

    private async Task RefreshOnceAsync(int generation, string? runningFingerprint)
    {
        if (!_canRefresh())
            return;

        GalvoFrameTarget? prepared = _prepareTarget();
        // A matching fingerprint means this content is already being framed, so no restart is
        // made.
        if (prepared is not { } frame || frame.Fingerprint == runningFingerprint)
            return;

        bool preserveStart;
        try
        {
            preserveStart = await _restartAsync(frame.Path);
        }
        catch (Exception)
        {
            // A throwing restart counts as a failure, which marks framing inactive below unless
            // Started or Stop intervened.
            preserveStart = false;
        }

        bool invalidatedDuringRestart;

        lock (_gate)
        {
            // Example: a pass captures generation 3, then Stop raises it to 4 and clears active
            // while the restart is running; a successful restart must then be stopped again.
            invalidatedDuringRestart = generation != _generation && !_isActive;

            if (generation == _generation)
            {
                if (preserveStart)
                {
                    _runningFingerprint = frame.Fingerprint;
                }
                else
                {
                    _isActive = false;
                    _runningFingerprint = null;
                    _refreshPending = false;
                }
            }
        }

        if (invalidatedDuringRestart && preserveStart)
        {
            try
            {
                // Undoes a restart that succeeded after Stop; errors here are ignored because
                // framing is already marked stopped.
                await _stopAsync();
            }
            catch (Exception)
            {
            }
        }
    }
}
