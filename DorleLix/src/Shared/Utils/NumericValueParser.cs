using System.Globalization;

namespace DorleLix.Modules.Shared.Utils;

/// <summary>
/// Converte strings de entrada numéricas em valores nullable.
///
/// O contrato JSON do Dominus/Apolo usa "." como separador decimal (locale invariante).
/// Strings vazias devem virar null explicitamente (NUNCA fallback para padrão), para que o
/// merge avançado preserve o valor legado. Valores presentes: tenta invariante primeiro;
/// se não parsear, tenta cultura atual (compatibilidade com input local).
/// </summary>
public static class NumericValueParser
{
    /// <summary>
    /// Parseia um string para float nullable. Vazio/branco/inválido → null.
    /// </summary>
    public static float? ParseNullableFloat(string? value)
    {
        // Blank input becomes null, never a default, so a later merge keeps the stored value
        // instead of overwriting it.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Invariant culture is tried first, so "1.5" reads as 1.5 on any machine. The Float style
        // allows a sign, an exponent and surrounding spaces, but no thousands separators.
        if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var invariantResult))
        {
            return invariantResult;
        }

        // Local-input fallback: under a comma-decimal culture "1,5" fails the invariant parse
        // above and gives 1.5 here.
        if (float.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var localResult))
        {
            return localResult;
        }

        return null;
    }

    /// <summary>
    /// Parseia um string para int nullable. Vazio/branco/inválido → null.
    /// </summary>
    public static int? ParseNullableInt(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // The Integer style rejects decimals and group separators, so "1.0" or "1,000" end as
        // null. Out-of-range input such as "99999999999" fails both parses and also gives null.
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var invariantResult))
        {
            return invariantResult;
        }

        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out var localResult))
        {
            return localResult;
        }

        return null;
    }

    /// <summary>
    /// Formata float nullable para string. null → "" (string vazia, NÃO null) para
    /// que o ViewModel preserve o campo como presente-mas-vazio (distinto de ausente).
    /// </summary>
    public static string FormatNullableFloat(float? value) =>
        value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Formata int nullable para string. null → "" (string vazia, NÃO null) para
    /// que o ViewModel preserve o campo como presente-mas-vazio (distinto de ausente).
    /// </summary>
    public static string FormatNullableInt(int? value) =>
        value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
}
