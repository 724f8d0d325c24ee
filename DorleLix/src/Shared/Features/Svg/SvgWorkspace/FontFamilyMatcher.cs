using System.Globalization;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Typeahead do seletor de fonte: filtro sem acento e por palavras ("mono jet" casa
/// "JetBrains Mono") com match de prefixo primeiro.
/// </summary>
public static class FontFamilyMatcher
{
    /// <summary>
    /// Accents and case are ignored, so "helvetica" also matches "Hélvetica".
    /// </summary>
    private const CompareOptions Ignorar = CompareOptions.IgnoreCase
                                           | CompareOptions.IgnoreNonSpace;

    private static readonly CompareInfo Comparer = CultureInfo.InvariantCulture.CompareInfo;

    /// <summary>Filtra e ordena (prefixo > início de palavra > substring por palavras).</summary>
    public static IReadOnlyList<string> Filter(
        IReadOnlyList<string> options, string? query)
    {
        var tokens = Tokens(query);
        // An empty or all-space query returns the original list, unfiltered and in its original
        // order.
        if (tokens.Length == 0)
            return options;

        // Tokens are re-joined with single spaces, so extra spaces in the query still allow a
        // rank-0 prefix match: "jet   brains" becomes "jet brains".
        var consulta = string.Join(' ', tokens);
        var ranqueada = new List<(string Nome, int Faixa)>();
        foreach (var nome in options)
        {
            // Every token must occur somewhere in the name, in any order; a name missing even one
            // token is dropped rather than ranked 2.
            if (!tokens.All(t => Comparer.IndexOf(nome, t, Ignorar) >= 0))
                continue;
            ranqueada.Add((nome, Faixa(nome, consulta, tokens)));
        }
        // OrderBy is stable, so names in the same band keep their order from options.
        return ranqueada.OrderBy(a => a.Faixa).Select(a => a.Nome).ToList();
    }

    /// <summary>
    /// Resolve texto digitado para o nome real da fonte (ou <c>null</c>).
    /// </summary>
    public static string? Resolve(
        IReadOnlyList<string> options, string? text)
    {
        var digitado = text?.Trim();
        if (string.IsNullOrEmpty(digitado))
            return null;
        // Only a whole-name match counts, ignoring case and accents; the first such option wins.
        return options.FirstOrDefault(o => Comparer.Compare(
                o, digitado, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace)
            == 0);
    }

    private static string[] Tokens(string? query) =>
        (query ?? string.Empty).Split(
            ' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Menor = melhor: 0 nome todo começa com a consulta; 1 cada token inicia uma palavra; 2 só substring.</summary>
    private static int Faixa(string nome, string consulta, string[] tokens)
    {
        if (Comparer.IsPrefix(nome, consulta, Ignorar))
            return 0;
        var palavras = nome.Split([' ', '-', '_'], StringSplitOptions.RemoveEmptyEntries);
        return tokens.All(t => palavras.Any(p => Comparer.IsPrefix(p, t, Ignorar))) ? 1 : 2;
    }
}
