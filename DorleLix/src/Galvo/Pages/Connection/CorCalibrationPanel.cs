using System.Collections.Generic;
using System.Globalization;
using System.Reactive;
using DorleLix.Modules.Galvo.Calibration;

namespace DorleLix.Modules.Galvo.Pages.Connection;

/// <summary>
/// Comparação, para cada parâmetro do .cor, entre o que a calibração encontrou e o que a máquina usa hoje.
/// Offsets e correções de escala viram números formatados; inversão e espelhamentos viram sim/não.
/// </summary>
public static class CorCalibrationPanel
{
    /// <summary>
    /// Uma linha de comparação: o valor que a calibração encontrou e o valor atual do `.cor` da máquina.
    /// </summary>
    public readonly record struct Row(
        CorCalibrationSetting Setting,
        string Label,
        string Calibrated,
        string Current,
        bool IsDifferent,
        bool IsCritical);

    /// <summary>Tolerância abaixo da qual duas correções de escala contam como iguais.</summary>
    private const double ScaleTolerance = 0.00001;

    /// <summary>Monta as linhas de comparação entre a calibração <paramref name="calibrated"/> e a <paramref name="current"/>.</summary>
    public static IReadOnlyList<Row> Build(MachineGeometry calibrated, MachineGeometry current)
    {
        // Order here is the display order. Booleans differ on any mismatch, offsets when more than
        // 0.001 mm apart, and scale corrections when more than ScaleTolerance apart. Only the two
        // scale corrections are marked critical.
        var rows = new[]
        {
            New(CorCalibrationSetting.InvertXy, "Inverter XY", Yes(calibrated.InvertXy), Yes(current.InvertXy),
                calibrated.InvertXy != current.InvertXy, false),
            New(CorCalibrationSetting.FlipX, "Espelhar X", Yes(calibrated.FlipX), Yes(current.FlipX),
                calibrated.FlipX != current.FlipX, false),
            New(CorCalibrationSetting.FlipY, "Espelhar Y", Yes(calibrated.FlipY), Yes(current.FlipY),
                calibrated.FlipY != current.FlipY, false),
            New(CorCalibrationSetting.MarkOffsetX, "Offset X", Mm(calibrated.MarkOffsetXMm), Mm(current.MarkOffsetXMm),
                Differs(calibrated.MarkOffsetXMm, current.MarkOffsetXMm, 0.001), false),
            New(CorCalibrationSetting.MarkOffsetY, "Offset Y", Mm(calibrated.MarkOffsetYMm), Mm(current.MarkOffsetYMm),
                Differs(calibrated.MarkOffsetYMm, current.MarkOffsetYMm, 0.001), false),
            New(CorCalibrationSetting.CorrectionX, "Correção de Escala X", Scale(calibrated.CorrectionX), Scale(current.CorrectionX),
                Differs(calibrated.CorrectionX, current.CorrectionX, ScaleTolerance), true),
            New(CorCalibrationSetting.CorrectionY, "Correção de Escala Y", Scale(calibrated.CorrectionY), Scale(current.CorrectionY),
                Differs(calibrated.CorrectionY, current.CorrectionY, ScaleTolerance), true),
        };

        return rows;

        static string Yes(bool value) => value ? "sim" : "não";
        // The test is strictly greater, so offsets 10.0 and 10.0005 mm count as equal, while 10.0
        // and 10.002 mm differ.
        static bool Differs(double a, double b, double tolerance) => System.Math.Abs(a - b) > tolerance;
        // pt-BR gives a decimal comma and drops trailing zeros: 2.5 prints as "2,5 mm" and 1.23456
        // as "1,235 mm".
        static string Mm(double value) => value.ToString("0.###", Pt) + " mm";
        // Four decimals are shown but the tolerance is 0.00001, so a flagged row can show
        // identical text: 1.00002 and 1.00004 both print as "1".
        static string Scale(double value) => value.ToString("0.####", Pt);

        static Row New(CorCalibrationSetting setting, string label, string calibrated, string current, bool differs, bool critical)
            => new(setting, label, calibrated, current, differs, critical);
    }

    /// <summary>Cultura usada na formatação dos valores das linhas.</summary>
    private static CultureInfo Pt { get; } = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Linha de cabeçalho com data da calibração, gabarito, passo e erro medido.</summary>
    public static string Header(CalibratedCorInfo info)
    {
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        return $".cor gerado pela calibração em {info.GeneratedAt.ToString("dd/MM/yyyy HH:mm", pt)} — gabarito {info.GridLabel}, "
            + $"passo {info.PitchMm.ToString("0.##", pt)} mm, erro medido RMS {info.MeasuredRmsMm.ToString("0.000", pt)} mm.";
    }
}
