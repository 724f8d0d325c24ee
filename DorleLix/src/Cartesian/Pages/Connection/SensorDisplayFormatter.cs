using System;
using System.Globalization;

namespace DorleLix.Modules.Cartesian.Pages.Connection;

// Pura: formata os valores brutos do ST SENSOR para exibição. Mantida
// independente da ViewModel para ser trivial de testar.
internal static class SensorDisplayFormatter
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public static string FormatTemperature(string raw)
    {
        if (!TryParse(raw, out var v)) return "--";
        return v.ToString("0.#", PtBr) + " ºC";
    }

    public static string FormatLevel(string raw)
    {
        // A firmware envia "1" quando há nível, outro valor quando não.
        var t = raw?.Trim();
        if (string.IsNullOrEmpty(t)) return "--";
        // Any other non-empty value reads as no level.
        return t == "1" || t.Equals("true", StringComparison.OrdinalIgnoreCase) ? "OK" : "Sem nível";
    }

    public static string FormatFlowrate(string raw)
    {
        if (!TryParse(raw, out var v)) return "--";
        // Output uses the pt-BR comma: 120 shows "100%", 12.34 shows "12,3%".
        return Math.Clamp(v, 0, 100).ToString("0.#", PtBr) + "%";
    }

    /// <summary>
    /// Input must use a dot decimal and may end in "%"; a comma decimal such as "23,5" fails to
    /// parse and shows "--".
    /// </summary>
    private static bool TryParse(string raw, out double value) =>
        double.TryParse(raw?.Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
