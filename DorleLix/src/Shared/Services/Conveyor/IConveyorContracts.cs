/*
 * Conveyor contracts: a template size mode, a provider of tracked objects, a validator that checks
 * an object against the ids already marked, and an executor that marks one object asynchronously.
 */
using DorleLix.Modules.Shared.Services.Camera;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Services.Conveyor;

public enum TemplateSizeMode
{
    Similarity,
    Range
}

public interface ITrackingProvider
{
    IReadOnlyList<TrackedObject> GetAllObjects();
    Task<IReadOnlyList<TrackedObject>> WaitForValidObjectAsync(CancellationToken ct);
}

public interface IObjectValidator
{
    bool IsValid(TrackedObject obj, IReadOnlyCollection<int> markedIds);
}

public interface IMarkingExecutor
{
    Task<bool> MarkNextAsync(TrackedObject obj);
}
