using System;

namespace DorleLix.Modules.Shared.Services.Account;

public static class SessionPolicy
{
    /// <summary>
    /// Tokens count as expired 30 seconds before their computed expiry.
    /// </summary>
    public static readonly TimeSpan ExpiryMargin = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan FallbackLifetime = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Checks only that a token is present, not whether it has expired.
    /// </summary>
    public static SessionState Evaluate(SessionRecord? record)
    {
        if (record == null || string.IsNullOrWhiteSpace(record.Token))
            return SessionState.NoSession;

        return SessionState.Active;
    }

    /// <summary>
    /// Expiry of the access Token: the exp claim, or the moment the Token was received plus
    /// its iat-based lifetime (fallback TTL when iat is missing).
    /// </summary>
    public static DateTime? AccessTokenExpiresAt(SessionRecord record)
    {
        var claims = JwtClaims.Read(record.Token);
        if (claims.ExpiresAtUtc is not { } exp)
            return null;

        if (record.TokenReceivedAtUtc == default)
            return exp;

        // Lifetime is measured on the local clock. With iat 10:00, exp 11:00 and receipt at 14:05
        // UTC, expiry is 15:05. Without a usable iat the lifetime is 15 minutes.
        var ttl = claims.IssuedAtUtc is { } iat && exp > iat ? exp - iat : FallbackLifetime;
        return record.TokenReceivedAtUtc + ttl;
    }

    public static bool IsAccessTokenExpired(SessionRecord record, DateTime nowUtc)
    {
        // A token without a readable exp claim always counts as expired.
        if (AccessTokenExpiresAt(record) is not { } expiresAt)
            return true;

        return nowUtc >= expiresAt - ExpiryMargin;
    }

    public static bool ShouldBlock(SessionState state) => state == SessionState.NoSession;
}
