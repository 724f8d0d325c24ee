using Avalonia.Media;
using DorleLix.Modules.Shared.Utils;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Paleta de cor por camada — ÚNICA fonte. A paleta recebe SEMPRE o número 1-BASED da camada
/// e todo consumidor converte na fronteira. Cores do usuário vêm de AppSettings.CoresCamadas;
/// índices além da lista ou valores inválidos caem em DefaultHexColors[i].
/// </summary>
public static class LayerColorPalette
{
    // Cores padrão das camadas 1..8.
    public static readonly string[] DefaultHexColors =
    [
        "#009ee2", "#f59e0b", "#10b981", "#ef4444",
        "#8b5cf6", "#ec4899", "#14b8a6", "#f97316",
    ];

    public static int PaletteSize => DefaultHexColors.Length;

    public static IBrush GetBrush(int order1Based) =>
        new SolidColorBrush(ResolveColor(order1Based));

    /// <summary>
    /// The default opacity of 0.15 makes the fill translucent over the solid stroke colour.
    /// </summary>
    public static IBrush GetFillBrush(int order1Based, double opacity = 0.15) =>
        new SolidColorBrush(ResolveColor(order1Based), opacity);

    public static Color GetColor(int order1Based) => ResolveColor(order1Based);

    /// <summary>Cor padrão da camada (1-based), sem a cor do usuário.</summary>
    public static string GetDefaultHex(int order1Based) =>
        DefaultHexColors[NormalizeIndex(order1Based)];

    private static Color ResolveColor(int order1Based)
    {
        var idx = NormalizeIndex(order1Based);
        // Settings are read on every call, so a changed colour shows up on the next brush.
        var setting = Globals.UserSettings.AppSettings.CoresCamadas;
        // idx is always below 8, so only the first eight user colours can ever apply.
        if (idx < setting.Count)
        {
            var hex = setting[idx];
            // String vazia ou malformada → cor padrão.
            if (!string.IsNullOrWhiteSpace(hex) && Color.TryParse(hex, out var c))
                return c;
        }
        return Color.Parse(DefaultHexColors[idx]);
    }

    private static int NormalizeIndex(int order1Based)
    {
        // Wraps every eight layers: layer 9 → index 0, layer 0 → 7, layer -1 → 6.
        var idx = (order1Based - 1) % DefaultHexColors.Length;
        if (idx < 0) idx += DefaultHexColors.Length;
        return idx;
    }
}
