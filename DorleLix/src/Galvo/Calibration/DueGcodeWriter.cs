/*
 * Builds a single-layer calibration G-code program as one CRLF-joined string. All stroke points
 * are first flattened to get the extent for a frame comment. Then come the header commands and a
 * layer header with the requested power and speed. Each stroke follows as a travel at S0 and cut
 * moves at the mapped power, and a trailer ends with the laser off and a move to (-half, half).
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// Monta o G-code da calibração (camada única), no mesmo padrão de arquivo
/// gerado pelas outras camadas do SVGConverter.
/// </summary>
internal static class DueGcodeWriter
{
    private const int TravelFeed = 5000;

    public static string Write(
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> strokes,
        double powerPercent,
        double speedMmPerSecond,
        double areaMm,
        string? comment = null)
    {
        var inv = CultureInfo.InvariantCulture;
        double half = areaMm / 2;

        // Percent maps to S linearly in two pieces that meet at 1% (118.9): 50% gives 50*8.9+110 =
        // 555, 0.5% gives 59.45 rounded to 59.
        long pwr = (long)Math.Round(powerPercent >= 1
            ? powerPercent * 8.9 + 110
            : powerPercent * 118.9);
        // Speed maps to feed as 50 per mm/s plus 50, e.g. 20 mm/s gives 1050.
        long feed = (long)Math.Round(speedMmPerSecond * 50 + 50);

        // An empty strokes list makes Min/Max throw here.
        var pts = strokes.SelectMany(s => s).ToList();
        double minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X);
        double minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);

        var sb = new StringBuilder();
        void L(string text) => sb.Append(text).Append("\r\n");

        // Frame coordinates are offset by half the area with Y negated: area 100 and minX -50 give
        // X0=0.00.
        L(string.Format(inv, "; Frame: X0={0:0.00} Y0={1:0.00} X1={2:0.00} Y1={3:0.00}", minX + half, -(minY + half), maxX + half, -(maxY + half)));
        L("");
        L(";***** TelraVik - SVGConverter\t*****");
        L(";***** vendor.example\t\t\t\t\t*****");
        if (!string.IsNullOrEmpty(comment)) L("; " + comment);
        L("M05 S0");
        L("M8");
        L("G90");
        L("G21");
        L("M3 S0");
        L("");
        L(";***** Nome Camada: Calibracao *****");
        L(string.Format(inv, ";***** Potencia: {0:0.##}% | Velocidade: {1:0.##} mm/s | Modo: Corte | Passes: 1 *****", powerPercent, speedMmPerSecond));
        L("M3 S0");

        foreach (var stroke in strokes)
        {
            L("S0");
            // Needs a non-empty stroke; the first point is reached by a travel move with the laser
            // at S0.
            L($"G1X{V(stroke[0].X)}Y{V(stroke[0].Y)}F{TravelFeed}");
            L(string.Create(inv, $"S{pwr}"));
            // Only the first cut move carries F, so later G1 lines rely on the modal feed.
            for (int i = 1; i < stroke.Count; i++)
                L("G1X" + V(stroke[i].X) + "Y" + V(stroke[i].Y) + (i == 1 ? string.Create(inv, $"F{feed}") : ""));
        }

        L("S0");
        L("M5 S0");
        L("");
        L("");
        L("M05 S0");
        L($"G1 F{TravelFeed}");
        L("G1 X" + V(-half) + " Y" + V(half));
        return sb.ToString();
    }

    private static string V(double v) => v.ToString("0.000", CultureInfo.InvariantCulture);
}
