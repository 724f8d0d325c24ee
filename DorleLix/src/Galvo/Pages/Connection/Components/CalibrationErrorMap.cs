/*
 * Avalonia control that draws the residual errors of a calibration grid. For each mark in the
 * pattern held by Errors, it draws the nominal grid lines and a dot. Where the mark has a measured
 * error, it adds an exaggerated arrow colored by its size relative to ToleranceMm. A two-line
 * caption follows. Changing either styled property triggers a redraw.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using DorleLix.Modules.Galvo.Calibration;

namespace DorleLix.Modules.Galvo.Pages.Connection.Components;

public sealed class CalibrationErrorMap : Control
{
    public static readonly StyledProperty<GridErrors?> ErrorsProperty =
        AvaloniaProperty.Register<CalibrationErrorMap, GridErrors?>(nameof(Errors));

    public static readonly StyledProperty<double> ToleranceMmProperty =
        AvaloniaProperty.Register<CalibrationErrorMap, double>(nameof(ToleranceMm), 0.05);

    static CalibrationErrorMap()
    {
        AffectsRender<CalibrationErrorMap>(ErrorsProperty, ToleranceMmProperty);
    }

    public GridErrors? Errors
    {
        get => GetValue(ErrorsProperty);
        set => SetValue(ErrorsProperty, value);
    }

    public double ToleranceMm
    {
        get => GetValue(ToleranceMmProperty);
        set => SetValue(ToleranceMmProperty, value);
    }

    /// <summary>
    /// Magnitude exaggeration: the drawn vector at the worst magnitude spans
    /// 0.4 of the pitch.
    /// </summary>
    public static double Exaggeration(double pitchMm, double maxErrorMm, double toleranceMm)
    {
        // The divisor falls back from the worst error to the tolerance, then to 1e-6, so a grid
        // with no error still gets a finite factor. For example, pitch 10, worst error 0.02 and
        // tolerance 0.05 give 0.4·10/0.05 = 80.
        return 0.4 * pitchMm / Math.Max(maxErrorMm, Math.Max(toleranceMm, 1e-6));
    }

    public static double Severity(double errorMm, double toleranceMm)
    {
        // Maps an error onto 0..1: it reaches 0.5 at the tolerance and 1 at twice the tolerance.
        // For example, 0.025 mm with tolerance 0.05 gives 0.25.
        return Math.Clamp(errorMm / (2.0 * Math.Max(toleranceMm, 1e-6)), 0.0, 1.0);
    }

    public override void Render(DrawingContext context)
    {
        var e = Errors;
        // Draws nothing without data, or when either side of the control is under 20 px.
        if (e is null || Bounds.Width < 20 || Bounds.Height < 20) return;
        var p = e.Pattern;

        var maxMm = e.MaxMm;
        var tolerance = ToleranceMm > 0 ? ToleranceMm : 0.05;

        const double legendBand = 60;
        // One mm-to-pixel scale for both axes fits the larger span into the smaller side, less a
        // 60 px band kept for the caption. The 1e-9 floor guards against a zero-span pattern.
        var scale = (Math.Min(Bounds.Width, Bounds.Height) - legendBand)
            / Math.Max(Math.Max(p.SpanXMm, p.SpanYMm), 1e-9);
        var gridW = p.SpanXMm * scale;
        var gridH = p.SpanYMm * scale;
        var originX = (Bounds.Width - gridW) / 2;
        // The grid is centered, then lifted 14 px toward the caption band.
        var originY = (Bounds.Height - gridH) / 2 - 14;

        double halfX = p.SpanXMm / 2d, halfY = p.SpanYMm / 2d;
        // The first argument moves right from the left edge. Screen Y is inverted, so a larger
        // second argument moves up.
        Point ToScreen(double byMm, double dxMm) =>
            new(originX + (byMm + halfX) * scale, originY + (halfY - dxMm) * scale);

        var magnification = Exaggeration(p.PitchMm, maxMm, tolerance);
        var nominalPen = new Pen(new SolidColorBrush(Color.FromArgb(60, 128, 128, 128)));
        var dotBrush = new SolidColorBrush(Color.FromArgb(160, 128, 128, 128));

        foreach (var (row, column, xMm, yMm) in p.Marks())
        {
            var nominal = ToScreen(xMm, yMm);
            // Lines go only to the right and lower neighbours, so each grid edge is drawn once.
            if (column + 1 < p.Columns)
                context.DrawLine(nominalPen, nominal, ToScreen(p.MarkPosition(row, column + 1).XMm, yMm));
            if (row + 1 < p.Rows)
                context.DrawLine(nominalPen, nominal, ToScreen(xMm, p.MarkPosition(row + 1, column).YMm));
            context.DrawEllipse(dotBrush, null, nominal, 2, 2);

            // Marks without a measured error keep only their nominal dot.
            if (e.ErrorMm[row, column] is not var (dx, dy)) continue;

            var magnitude = Math.Sqrt(dx * dx + dy * dy);
            // The offset is multiplied before mapping, so arrow length is exaggerated rather than
            // to scale.
            var tip = ToScreen(xMm + dx * magnification, yMm + dy * magnification);
            var color = new SolidColorBrush(Heat(Severity(magnitude, tolerance)));
            var vectorPen = new Pen(color, 1.6);
            context.DrawLine(vectorPen, nominal, tip);
            context.DrawEllipse(vectorPen.Brush, null, tip, 2.2, 2.2);
        }

        var caption = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        // The factor uses the invariant culture. The millimetre values use pt-BR formatting, with
        // a comma decimal separator.
        string[] lines =
        [
            $"setas ×{magnification.ToString("0", System.Globalization.CultureInfo.InvariantCulture)}  ·  máx {maxMm.ToString("0.000", caption)} mm",
            $"verde até {(tolerance / 2).ToString("0.000", caption)} · amarelo em {tolerance.ToString("0.000", caption)} · vermelho a partir de {(2 * tolerance).ToString("0.000", caption)} mm",
        ];
        var captionBrush = new SolidColorBrush(Color.FromArgb(200, 128, 128, 128));
        var captionY = originY + gridH + 6;
        foreach (var line in lines)
        {
            var text = new FormattedText(line, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, Typeface.Default, 11, captionBrush);
            context.DrawText(text, new Point(originX, captionY));
            // Each line is placed below the previous one using its measured height.
            captionY += text.Height;
        }
    }

    private static Color Heat(double t)
    {
        t = Math.Clamp(t, 0.0, 1.0);
        // Red rises from 60 to 255 over the first half (green to yellow), then green falls from
        // 180 to 30 (yellow to red). For example, t = 0.75 gives red 255, green 105, blue 60.
        var r = (byte)(t < 0.5 ? 60 + 390 * t : 255);
        var g = (byte)(t < 0.5 ? 180 : 180 - 300 * (t - 0.5));
        return Color.FromRgb(r, g, 60);
    }
}
