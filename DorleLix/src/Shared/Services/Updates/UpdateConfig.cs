using System;
using System.Linq;

namespace DorleLix.Modules.Shared.Services.Updates;

/// <summary>
/// Onde procurar atualizações e em qual canal. O endereço do servidor vem da variável
/// <see cref="BaseUrlVariable"/>; sem ela o build não aponta para servidor nenhum.
/// </summary>
public static class UpdateConfig
{
    public const string BaseUrlVariable = "DORLELIX_UPDATE_URL";

    /// <summary>Canal vindo de fora (QA/suporte), que vence a escolha do usuário.</summary>
    public const string ChannelVariable = "DORLELIX_UPDATE_CHANNEL";

    public const string DefaultChannel = "stable";

    /// <summary>Endereço base do servidor (o manifesto de cada canal fica em
    /// <c>{base}{canal}/manifest.json</c>), ou null quando não há nenhum configurado.</summary>
    public static string? ResolveBaseUrl() =>
        Environment.GetEnvironmentVariable(BaseUrlVariable) is { Length: > 0 } url ? url : null;

    /// <summary>Minúsculas, só letras, dígitos, '-' e '_' (o canal vira parte do endereço);
    /// vazio ou nulo vira o Estável.</summary>
    public static string NormalizeChannel(string? channel)
    {
        string clean = new((channel ?? string.Empty).Trim().ToLowerInvariant()
            .Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_').ToArray());
        return clean.Length == 0 ? DefaultChannel : clean;
    }

    /// <summary>O canal de fora vence o gravado nas configurações.</summary>
    public static string ResolveChannel(string? saved, string? channelOverride) =>
        NormalizeChannel(string.IsNullOrWhiteSpace(channelOverride) ? saved : channelOverride);
}
