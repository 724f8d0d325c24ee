using System;
using System.Security.Cryptography;
using System.Text;

namespace DorleLix.Modules.Shared.Services.Plugins
{
    /// <summary>
    /// Cifra de token por propósito com DPAPI do usuário atual. A entropia inclui o propósito, então um
    /// blob só é decifrado com o mesmo propósito com que foi gravado.
    /// </summary>
    public static class ProtectedTokenStore
    {
        public static string Protect(string token, string purpose)
        {
            try
            {
                // CurrentUser scope: only the same Windows user account can decrypt the blob.
                var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy(purpose), DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(protectedBytes);
            }
            catch (Exception ex)
            {
                // The error goes to the console only; the caller gets an empty string instead of
                // an exception.
                Console.WriteLine($"Erro ao proteger token de plugin ({purpose}): {ex.Message}");
                return string.Empty;
            }
        }

        public static string? Unprotect(string blob, string purpose)
        {
            // A blank blob means "no secret", and DPAPI is not called.
            if (string.IsNullOrWhiteSpace(blob))
            {
                return null;
            }

            try
            {
                // Exception types other than the two caught below propagate to the caller.
                var unprotectedBytes = ProtectedData.Unprotect(Convert.FromBase64String(blob), Entropy(purpose), DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(unprotectedBytes);
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException)
            {
                // Blob corrompido ou de outra chave: trata como "sem segredo", não derruba o perfil.
                return null;
            }
        }

        /// <summary>
        /// Changing this prefix, including "v1", leaves every existing blob undecryptable.
        /// </summary>
        private static byte[] Entropy(string purpose) => Encoding.UTF8.GetBytes($"DorleLix.Plugins.Token.v1.{purpose}");
    }
}
