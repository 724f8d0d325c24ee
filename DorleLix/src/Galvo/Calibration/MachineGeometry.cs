using System.Globalization;

namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// Geometria do mapeador da máquina guardada na sessão de calibração: eixos invertidos,
/// espelhos, offset de marcação e correção de escala. Não inclui a escala da placa
/// (bits/mm), que entra em <see cref="ToMapping"/>.
/// </summary>
public sealed record MachineGeometry(
    bool InvertXy,
    bool FlipX,
    bool FlipY,
    double MarkOffsetXMm,
    double MarkOffsetYMm,
    double CorrectionX,
    double CorrectionY)
{
    /// <summary>
    /// Offsets within 0.001 mm count as equal, so 1.0004 mm and 1.0 mm match. DifferencesFrom
    /// reuses this bound, so it never lists a change that SameAs ignores.
    /// </summary>
    private const double OffsetToleranceMm = 0.001;
    /// <summary>
    /// Scale corrections are unitless factors, so they get their own bound, separate from the
    /// millimetre one.
    /// </summary>
    private const double CorrectionTolerance = 1e-5;

    /// <summary>Monta o mapeamento de campo com esta geometria e a escala informada.</summary>
    public GalvoFieldMapping ToMapping(double bitsPerMm) =>
        new(bitsPerMm, InvertXy, FlipX, FlipY, MarkOffsetXMm, MarkOffsetYMm, CorrectionX, CorrectionY);

    /// <summary>Igualdade com tolerância: 0,001 mm nos offsets e 1e-5 nas correções de escala.</summary>
    public bool SameAs(MachineGeometry other) =>
        InvertXy == other.InvertXy
        && FlipX == other.FlipX
        && FlipY == other.FlipY
        && Math.Abs(MarkOffsetXMm - other.MarkOffsetXMm) < OffsetToleranceMm
        && Math.Abs(MarkOffsetYMm - other.MarkOffsetYMm) < OffsetToleranceMm
        && Math.Abs(CorrectionX - other.CorrectionX) < CorrectionTolerance
        && Math.Abs(CorrectionY - other.CorrectionY) < CorrectionTolerance;

    /// <summary>
    /// Lista, em texto para o operador, o que mudou de <paramref name="other"/> (antes)
    /// para esta geometria (depois).
    /// </summary>
    public IReadOnlyList<string> DifferencesFrom(MachineGeometry other)
    {
        static string Yes(bool value) => value ? "sim" : "não";
        // The culture is fixed to pt-BR whatever the machine's culture, so decimals use a comma:
        // 0.5 prints as "0,5".
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        // Three decimals matches the 0.001 mm tolerance. Trailing zeros are dropped, so 1.2 prints
        // as "1,2".
        string Mm(double value) => value.ToString("0.###", pt);
        string Factor(double value) => value.ToString("0.####", pt);

        // Each check below uses >= against the same tolerances that SameAs tests with <, so this
        // list is empty exactly when SameAs returns true.
        var differences = new List<string>();
        if (InvertXy != other.InvertXy)
            differences.Add($"Inverter XY {Yes(other.InvertXy)} → {Yes(InvertXy)}");
        if (FlipX != other.FlipX)
            differences.Add($"Espelhar X {Yes(other.FlipX)} → {Yes(FlipX)}");
        if (FlipY != other.FlipY)
            differences.Add($"Espelhar Y {Yes(other.FlipY)} → {Yes(FlipY)}");
        if (Math.Abs(MarkOffsetXMm - other.MarkOffsetXMm) >= OffsetToleranceMm)
            differences.Add($"offset X {Mm(other.MarkOffsetXMm)} → {Mm(MarkOffsetXMm)} mm");
        if (Math.Abs(MarkOffsetYMm - other.MarkOffsetYMm) >= OffsetToleranceMm)
            differences.Add($"offset Y {Mm(other.MarkOffsetYMm)} → {Mm(MarkOffsetYMm)} mm");
        if (Math.Abs(CorrectionX - other.CorrectionX) >= CorrectionTolerance)
            differences.Add($"correção de escala X {Factor(other.CorrectionX)} → {Factor(CorrectionX)}");
        if (Math.Abs(CorrectionY - other.CorrectionY) >= CorrectionTolerance)
            differences.Add($"correção de escala Y {Factor(other.CorrectionY)} → {Factor(CorrectionY)}");
        return differences;
    }

    /// <summary>Resumo de uma linha da geometria, para exibição.</summary>
    public string Describe()
    {
        static string Yes(bool value) => value ? "sim" : "não";
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        string Mm(double value) => value.ToString("0.###", pt);

        return $"Inverter XY {Yes(InvertXy)}, Espelhar X {Yes(FlipX)}, Espelhar Y {Yes(FlipY)}, "
            + $"offset de marcação {Mm(MarkOffsetXMm)}/{Mm(MarkOffsetYMm)} mm, "
            + $"correção de escala {CorrectionX.ToString("0.####", pt)}/{CorrectionY.ToString("0.####", pt)}";
    }
}
