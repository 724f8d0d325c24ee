/*
 * Keeps the latest tracked-object list from the camera stream and lets callers either read it at
 * once or await the next update. Each stream push replaces the cached list under a lock and
 * completes the single pending waiter, if any, with that list.
 */
using DorleLix.Modules.Shared.Services.Camera;

namespace DorleLix.Modules.Shared.Services.Conveyor;

/// <summary>
/// Adapts <see cref="ICameraTrackingService"/> into an <see cref="ITrackingProvider"/> — bridges the
/// push-based TrackedObjects subject into a pull/poll API for the conveyor orchestration's wait loop.
/// The subscription is kept for the provider's lifetime and disposed on <see cref="Dispose"/>.
/// </summary>
public sealed class CameraTrackingProvider : ITrackingProvider, IDisposable
{
    private readonly IDisposable _subscription;
    private readonly object _sync = new();
    private IReadOnlyList<TrackedObject> _latest = Array.Empty<TrackedObject>();
    /// <summary>
    /// There is only one waiter slot, so a later WaitForValidObjectAsync call overwrites an earlier
    /// one.
    /// </summary>
    private TaskCompletionSource<IReadOnlyList<TrackedObject>>? _pendingWaiter;

    public CameraTrackingProvider(ICameraTrackingService trackingService)
    {
        _subscription = trackingService.TrackedObjectsStream.Subscribe(OnTrackedObjectsUpdated);
    }

    private void OnTrackedObjectsUpdated(IReadOnlyList<TrackedObject> objects)
    {
        TaskCompletionSource<IReadOnlyList<TrackedObject>>? waiter;
        lock (_sync)
        {
            _latest = objects;
            waiter = _pendingWaiter;
            _pendingWaiter = null;
        }

        // The waiter is completed outside the lock so its continuation never runs while _sync is
        // held.
        waiter?.TrySetResult(objects);
    }

    public IReadOnlyList<TrackedObject> GetAllObjects()
    {
        lock (_sync)
        {
            return _latest;
        }
    }

    public async Task<IReadOnlyList<TrackedObject>?> WaitForValidObjectAsync(CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the awaiting code off the stream's callback thread.
        var waiter = new TaskCompletionSource<IReadOnlyList<TrackedObject>>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_sync)
        {
            _pendingWaiter = waiter;
        }

        using var registration = ct.Register(() =>
        {
            lock (_sync)
            {
                // This clears the slot only if no later call has replaced it.
                if (ReferenceEquals(_pendingWaiter, waiter))
                {
                    _pendingWaiter = null;
                }
            }

            waiter.TrySetCanceled(ct);
        });

        try
        {
            return await waiter.Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported to the caller as null rather than as an exception.
            return null;
        }
    }

    public void Dispose()
    {
        _subscription.Dispose();
    }
}
