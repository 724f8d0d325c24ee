/*
 * Holds the string keys of features unlocked per account and the contract for storing a session
 * record. It also declares enums for why a session ended, how reading the session file went, how a
 * renewal went and whether a session is active.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Services.Account;

/// <summary>Chaves dos recursos liberados por conta.</summary>
public static class AppFeatures
{
    public const string LinhaPulsa = "linha-pulsa";
    public const string LinhaUltra = "linha-ultra";
    public const string LinhaGarritix = "linha-garritix";
    public const string CameraGalvo = "camera-galvo";
    public const string CameraCartesiana = "camera-cartesiana";
    public const string Plugins = "plugins";
    public const string TestesAutomatizados = "testes-automatizados";
    public const string VersaoBeta = "versao-beta";
}

public interface ISessionStore
{
    SessionFileRead Read();

    bool Save(SessionRecord record);

    void Delete();

    /// <summary>
    /// The result is nullable, so a caller must check for null before treating the lock as held,
    /// and the timeout bounds how long it waits.
    /// </summary>
    Task<IDisposable?> TryAcquireLockAsync(TimeSpan timeout, CancellationToken ct = default);
}

public enum SessionEndReason
{
    None,
    SignedOut,
    ServerRejected,
    LocalExpired,
    EndedElsewhere
}

public enum SessionFileStatus
{
    None,
    Loaded,
    Unreadable
}

public enum SessionRenewal
{
    Renewed,
    Fresh,
    Validated,
    Ended,
    Unavailable
}

public enum SessionState
{
    NoSession,
    Active
}
