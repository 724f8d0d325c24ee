using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleLix.Modules.Shared.Services.Account
{
    /// <summary>
    /// Conjunto de capacidades concedidas à conta, lido da chave <c>features</c> do token.
    /// As chaves são comparadas sem diferenciar maiúsculas e minúsculas.
    /// </summary>
    public sealed class FeatureSet : IEquatable<FeatureSet>
    {
        /// <summary>Conjunto vazio, para uma conta que ainda não foi provisionada.</summary>
        public static FeatureSet Empty { get; } = new FeatureSet(Array.Empty<string>());

        private readonly HashSet<string> _keys;

        private FeatureSet(IEnumerable<string> keys)
        {
            // Blank keys are dropped and the rest are trimmed, so " Pro " and "pro" are the same
            // key.
            _keys = new HashSet<string>(keys.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Monta a partir de chaves literais.</summary>
        public static FeatureSet Of(params string[] keys) => new FeatureSet(keys);

        /// <summary>Lê as capacidades declaradas no token. Token ausente ou sem as capacidades ⇒ vazio.</summary>
        public static FeatureSet FromToken(string? token)
        {
            IReadOnlyList<string>? features = JwtClaims.Read(token).Features;
            // A null or empty list returns the shared Empty instance.
            return features is { Count: > 0 } ? new FeatureSet(features) : Empty;
        }

        // Nenhuma feição é conhecida aqui: o conjunto apenas guarda o que o token traz e responde
        // se a chave está presente.

        public bool Contains(string key) => _keys.Contains(key);

        /// <summary>Chaves do conjunto, para diagnóstico.</summary>
        public IReadOnlyCollection<string> Keys => _keys;

        /// <summary>
        /// Set equality ignores both order and case.
        /// </summary>
        public bool Equals(FeatureSet? other) => other != null && _keys.SetEquals(other._keys);

        public override bool Equals(object? obj) => Equals(obj as FeatureSet);

        public override int GetHashCode()
        {
            // XOR is order-independent and each term uses the same case-insensitive comparer as
            // the set, so equal sets hash alike.
            int hash = 0;
            foreach (var key in _keys)
                hash ^= StringComparer.OrdinalIgnoreCase.GetHashCode(key);
            return hash;
        }

        /// <summary>
        /// Keys are sorted so the output stays stable across runs.
        /// </summary>
        public override string ToString() => _keys.Count == 0 ? "(nenhuma)" : string.Join(", ", _keys.OrderBy(k => k));
    }
}
