/*
 * Turns a SessionRecord into base64 text of DPAPI-encrypted JSON and back. The encryption is bound
 * to the current Windows user plus a fixed entropy value. Protect reports failure as an empty
 * string and Unprotect reports it as null, so callers check the result instead of catching
 * exceptions.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DorleLix.Modules.Shared.Services.Account;

/// <summary>
/// Windows DPAPI-backed serialization for a single session record.
/// </summary>
public static class ProtectedSessionStore
{
    /// <summary>
    /// This value must be the same in Protect and Unprotect. Changing it makes every stored blob
    /// fail to decrypt, and Unprotect then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DorleLix.Account.Session.v1");

    public static string Protect(SessionRecord record)
    {
        try
        {
            var json = JsonSerializer.Serialize(record);
            var plain = Encoding.UTF8.GetBytes(json);
            var cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(cipher);
        }
        catch (Exception ex)
        {
            // Any failure, including serialization, is swallowed; callers read the empty result as
            // not saved.
            Console.WriteLine("Erro ao proteger sessão da conta: " + ex.Message);
            return string.Empty;
        }
    }

    public static SessionRecord? Unprotect(string blob)
    {
        // Empty settings fields and empty files mean no session, and DPAPI is never called.
        if (string.IsNullOrWhiteSpace(blob))
            return null;

        try
        {
            var cipher = Convert.FromBase64String(blob);
            var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<SessionRecord>(Encoding.UTF8.GetString(plain));
        }
        catch (Exception ex) when (
            ex is FormatException
            or System.Security.Cryptography.CryptographicException
            or JsonException)
        {
            return null;
        }
    }
}
