/*
 * Base camera contract: an observable stream of tracked-object lists.
 */
using System;
using System.Collections.Generic;

namespace DorleLix.Modules.Shared.Services.Camera;

public interface ICameraTrackingService
{
    IObservable<IReadOnlyList<TrackedObject>> TrackedObjectsStream { get; }
}
