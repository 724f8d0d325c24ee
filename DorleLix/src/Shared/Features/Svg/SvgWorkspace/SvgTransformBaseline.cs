using System.Globalization;
using Avalonia;
using DorleLix.Modules.Shared.Features.Svg.SvgFormatter;
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// O transform local de um elemento quando foi <b>carregado</b>, no espaço em que
/// <see cref="SvgElementGeometryBuilder.GetLocalMatrix"/> o interpreta.
///
/// Existe para que a exportação consiga <b>dispensar</b> um transform que não mexeu:
/// escrever de volta um matrix equivalente não é byte-igual ao original.
/// </summary>
public static class SvgTransformBaseline
{
    public static readonly string Attribute = SvgLayerProperties.Attributes.AttrWithNamespace("original-transform");

    public static void EnsureBaseline(SvgElement element)
    {
        // Only the first call writes the baseline. Later calls keep the load-time value even after
        // the element has moved.
        if (!string.IsNullOrWhiteSpace(SvgFormatterHelpers.GetAttributeValue(element, Attribute))) return;

        var matrix = SvgElementGeometryBuilder.GetLocalMatrix(element.Transforms);
        SvgFormatterHelpers.SetAttributeValue(element, Attribute, Format(matrix));
    }

    public static bool TryGetBaseline(SvgElement element, out Matrix matrix)
    {
        matrix = Matrix.Identity;

        var raw = SvgFormatterHelpers.GetAttributeValue(element, Attribute);
        if (string.IsNullOrWhiteSpace(raw)) return false;

        // The stored form is six space-separated values, M11 M12 M21 M22 M31 M32. For example, "1
        // 0 0 1 10 5" is a translation of (10, 5). Any other count or an unparsable value returns
        // false with identity.
        var parts = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 6) return false;

        var values = new double[6];
        for (var i = 0; i < 6; i++)
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;

        matrix = new Matrix(values[0], values[1], values[2], values[3], values[4], values[5]);
        return true;
    }

    /// <summary>
    /// The tolerance is absolute, 1e-6 per component, including the translation.
    /// </summary>
    public static bool AreClose(Matrix a, Matrix b) =>
        Math.Abs(a.M11 - b.M11) < 1e-6 && Math.Abs(a.M12 - b.M12) < 1e-6 &&
        Math.Abs(a.M21 - b.M21) < 1e-6 && Math.Abs(a.M22 - b.M22) < 1e-6 &&
        Math.Abs(a.M31 - b.M31) < 1e-6 && Math.Abs(a.M32 - b.M32) < 1e-6;

    /// <summary>
    /// "R" with the invariant culture writes a value that TryGetBaseline parses back to the same
    /// double, with no locale decimal comma.
    /// </summary>
    private static string Format(Matrix m) => string.Join(" ", new[]
    {
        m.M11, m.M12, m.M21, m.M22, m.M31, m.M32,
    }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
}
