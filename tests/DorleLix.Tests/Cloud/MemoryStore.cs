using System.Reactive.Disposables;
using DorleLix.Modules.Shared.Services.Account;

namespace DorleLix.Tests.Cloud;

/// <summary>The session file as a value, shared by the sessions of one test as the file is by
/// the app's processes (the app's DPAPI file can't be written on Linux).</summary>
public sealed class MemoryStore : ISessionStore
{
    private SessionRecord _record;

    public SessionFileRead Read() => _record == null
        ? new SessionFileRead(SessionFileStatus.None, null)
        : new SessionFileRead(SessionFileStatus.Loaded, _record.Clone());

    public bool Save(SessionRecord record)
    {
        _record = record.Clone();
        return true;
    }

    public void Delete() => _record = null;

    public Task<IDisposable> TryAcquireLockAsync(TimeSpan timeout, CancellationToken ct = default) =>
        Task.FromResult(Disposable.Empty);
}
