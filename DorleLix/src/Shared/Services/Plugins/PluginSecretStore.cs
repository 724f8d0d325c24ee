using System;
using DorleLix.Modules.Shared.Utils;
using static DorleLix.Modules.Shared.Utils.Globals;

namespace DorleLix.Modules.Shared.Services.Plugins
{
    /// <summary>
    /// O segredo (API key) de um plugin, guardado cifrado nas configurações do usuário por
    /// ProtectedTokenStore, com um propósito próprio para cada plugin.
    /// </summary>
    public static class PluginSecretStore
    {
        public static string? Ler(string pluginId)
        {
            // A missing entry and an unreadable blob both read as null.
            if (!UserSettings.PluginsSettings.SegredosPorPlugin.TryGetValue(pluginId, out var blob))
            {
                return null;
            }

            return ProtectedTokenStore.Unprotect(blob, Proposito(pluginId));
        }

        public static bool TemSegredo(string pluginId)
        {
            return !string.IsNullOrEmpty(Ler(pluginId));
        }

        /// <summary>
        /// Grava o valor cifrado; vazio/whitespace remove o segredo.
        /// </summary>
        public static void Gravar(string pluginId, string valor)
        {
            var segredos = UserSettings.PluginsSettings.SegredosPorPlugin;
            if (string.IsNullOrWhiteSpace(valor))
            {
                // Removing an absent id does nothing, but settings are still saved.
                segredos.Remove(pluginId);
            }
            else
            {
                // If encryption fails, the stored value is an empty string, which Ler treats as no
                // secret.
                segredos[pluginId] = ProtectedTokenStore.Protect(valor.Trim(), Proposito(pluginId));
            }

            // Every write persists all user settings immediately.
            SettingsManager.Instance.Save(UserSettings);
        }

        public static string Dica(string pluginId)
        {
            var valor = Ler(pluginId);
            // Keys of 4 characters or fewer show only the mask, so a short key is never shown in
            // full.
            if (string.IsNullOrEmpty(valor))
            {
                return string.Empty;
            }

            // Máscara com os 4 últimos caracteres, para conferência.
            return valor.Length <= 4 ? "••••" : $"•••• {valor[^4..]}";
        }

        /// <summary>
        /// Changing this format makes every stored secret unreadable, because the purpose feeds the
        /// entropy.
        /// </summary>
        private static string Proposito(string pluginId) => $"Script.{pluginId}";
    }
}
