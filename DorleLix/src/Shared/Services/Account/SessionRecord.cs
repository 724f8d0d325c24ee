using System;

namespace DorleLix.Modules.Shared.Services.Account;

/// <summary>
/// Single managed portal session shared by the app and the embedded portal.
/// Tokens stay protected at rest; this is the in-memory model only.
/// </summary>
public class SessionRecord
{
    public string Token { get; set; } = string.Empty;

    /// <summary>
    /// Opaque renewal token. Optional; empty means the session cannot be renewed.
    /// </summary>
    public string RefreshToken { get; set; } = string.Empty;

    public string UserName { get; set; } = string.Empty;
    public string UserEmail { get; set; } = string.Empty;

    /// <summary>
    /// Moment the current access Token was received, for expiry tracking.
    /// </summary>
    public DateTime TokenReceivedAtUtc { get; set; }

    public bool CanRenew => !string.IsNullOrWhiteSpace(RefreshToken);

    /// <summary>
    /// A shallow copy is enough because every member is a string or a DateTime.
    /// </summary>
    public SessionRecord Clone() => (SessionRecord)MemberwiseClone();
}
