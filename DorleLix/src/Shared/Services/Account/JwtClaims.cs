using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace DorleLix.Modules.Shared.Services.Account
{
    /// <summary>
    /// Claims lidas do payload do token: <c>exp</c>/<c>iat</c> como segundos unix e <c>sub</c>.
    /// </summary>
    public readonly record struct JwtClaims(DateTime? IssuedAtUtc, DateTime? ExpiresAtUtc, string? Subject)
    {
        /// <summary>
        /// Features que a API colocou no token (chave "features") e que o app usa para liberar as
        /// telas. Nada aqui conhece as chaves específicas.
        /// </summary>
        public IReadOnlyList<string>? Features { get; init; }

        /// <summary>
        /// Lê o payload sem validar a assinatura: a renovação de sessão usa isto só para estimar o prazo,
        /// e o servidor continua sendo quem decide se o token vale. Qualquer falha vira claims vazias.
        /// </summary>
        public static JwtClaims Read(string? token)
        {
            // default has every claim null, Features included.
            if (string.IsNullOrWhiteSpace(token))
                return default;

            string[] segments = token!.Split('.');
            // Expects header.payload.signature. Only the payload is read.
            if (segments.Length != 3)
                return default;

            try
            {
                using JsonDocument doc = JsonDocument.Parse(DecodeBase64Url(segments[1]));
                JsonElement root = doc.RootElement;
                // A payload that is an array or a string yields empty claims.
                if (root.ValueKind != JsonValueKind.Object)
                    return default;

                return new JwtClaims
                {
                    IssuedAtUtc = ReadNumericDate(root, "iat"),
                    ExpiresAtUtc = ReadNumericDate(root, "exp"),
                    Subject = root.TryGetProperty("sub", out JsonElement sub) && sub.ValueKind == JsonValueKind.String
                        ? sub.GetString()
                        : null,
                    // A ausência da chave é a mesma coisa que lista vazia: sem capacidades.
                    Features = ReadStringArray(root, "features"),
                };
            }
            catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
            {
                return default;
            }
        }

        private static IReadOnlyList<string>? ReadStringArray(JsonElement root, string name)
        {
            // A missing or non-array value gives null, which FeatureSet treats the same as an
            // empty list.
            if (!root.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Array)
                return null;

            var list = new List<string>();
            foreach (JsonElement item in value.EnumerateArray())
            {
                // Non-string and empty entries are skipped, so ["a", 1, ""] gives ["a"].
                if (item.ValueKind != JsonValueKind.String)
                    continue;
                string? text = item.GetString();
                if (!string.IsNullOrEmpty(text))
                    list.Add(text!);
            }
            return list;
        }

        /// <summary>
        /// <c>exp</c>/<c>iat</c> chegam como segundos unix. Valores fora da faixa (antes de 1970 ou
        /// depois de 9999) ou não finitos viram null em vez de uma data falsa.
        /// </summary>
        private static DateTime? ReadNumericDate(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Number)
                return null;

            // NaN escaparia da checagem de faixa (comparações com NaN são sempre falsas).
            if (!value.TryGetDouble(out double seconds) || double.IsNaN(seconds) || double.IsInfinity(seconds))
                return null;

            const double Ceiling = 253_402_300_799; // 9999-12-31T23:59:59Z
            // Negative values and values past the ceiling would make AddSeconds throw or produce a
            // wrong date.
            if (seconds < 0 || seconds > Ceiling)
                return null;
            // Fractional seconds are kept. For example, 90.5 gives the epoch plus 1 min 30.5 s.
            return DateTime.UnixEpoch.AddSeconds(seconds);
        }

        private static byte[] DecodeBase64Url(string segment)
        {
            // Maps the base64url alphabet back to standard base64.
            string normalized = segment.Replace('-', '+').Replace('_', '/');
            // Restores padding. A 6-character segment gets "==" and a 7-character one gets "=". A
            // length of 1 mod 4 can't be valid base64.
            switch (normalized.Length % 4)
            {
                case 2: normalized += "=="; break;
                case 3: normalized += "="; break;
                case 0: break;
                default: throw new FormatException("Segmento base64url inválido.");
            }
            return Convert.FromBase64String(normalized);
        }

        /// <summary>Codifica JSON em base64url sem padding.</summary>
        internal static string EncodeBase64Url(string json)
        {
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
            // Reverse of DecodeBase64Url: strips the padding and swaps the alphabet, so the two
            // round-trip.
            return base64.TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
