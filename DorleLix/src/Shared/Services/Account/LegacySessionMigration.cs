/*
 * Moves a session out of older settings fields into a SessionRecord. The DPAPI-protected blob is
 * tried first, then the plain Apolo token fields, and whichever source is used is cleared so a
 * later call finds nothing.
 */
using DorleLix.Modules.Shared.Utils;

namespace DorleLix.Modules.Shared.Services.Account;

public static class LegacySessionMigration
{
    /// <summary>
    /// Removes whichever legacy session blob is present from settings and returns it as a managed record.
    /// </summary>
    public static SessionRecord? Take(SettingsManager.AccountSettings settings)
    {
        var protectedLegacy = ProtectedSessionStore.Unprotect(settings.ProtectedSessionBlob);
        if (protectedLegacy != null)
        {
            // Cleared before the token check, so a decrypted record with a blank token is dropped
            // and the plain fields are not consulted on this call.
            settings.ProtectedSessionBlob = string.Empty;
            return string.IsNullOrWhiteSpace(protectedLegacy.Token) ? null : protectedLegacy;
        }

        // Reached when the blob is empty or fails to decrypt; such a blob stays in settings.
        if (string.IsNullOrEmpty(settings.ApoloToken))
            return null;

        var legacy = new SessionRecord
        {
            Token = settings.ApoloToken,
            UserName = settings.ApoloUserName,
            UserEmail = settings.ApoloUserEmail,
        };

        // Only the passed settings object changes here. The returned record has an empty
        // RefreshToken, so CanRenew is false.
        settings.ApoloToken = string.Empty;
        settings.ApoloUserName = string.Empty;
        settings.ApoloUserEmail = string.Empty;
        return legacy;
    }
}
