/*
 * Turns one SVG layer into raster-fill G-code. It rasterizes the layer to a bitmap, applies the
 * configured image filter, then sweeps parallel scan lines at the fill angle across the pixels and
 * emits a G1 move wherever the burn level changes. ConfigureParameters derives DPI, threshold,
 * feed and laser power from the parameters and must run before Bitmap_to_GCode;
 * ConvertSvgToGcodeAsync calls it. AppendLineG keeps the last emitted position, power and a
 * buffered move in instance fields. The line counter and first-line flag are never reset, so
 * repeated calls on one instance continue from the previous call's state.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorleLix.Modules.Shared.Utils;
using DorleLix.Modules.Shared.Services;
using Serilog;
using SkiaSharp;

namespace DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;

public class RasterConverter
{
    public GCodeFromSVG.RasterParams Parametros { get; private set; }

    private readonly ILogger _logger = LoggerProvider.GetConnectionLogger();
    /// <summary>
    /// Vertical pixels per mm, recomputed from _dpi in ConfigureParameters; incY in Bitmap_to_GCode
    /// is its inverse.
    /// </summary>
    private float _resolution = 10f;
    /// <summary>
    /// Horizontal pixels per mm; it is replaced by the rendered image's own value, which can be
    /// finer than _resolution when the fill runs at 0°.
    /// </summary>
    private float _resolutionX = 10f;
    private int _dpi = 254;
    /// <summary>
    /// Burn threshold, clamped to 0–255 by ConfigureParameters.
    /// </summary>
    private int _threshold = 250;
    private int _speed_on;
    private int _laser_power_on;
    private int _laser_power_off;
    private string _header = "";
    /// <summary>
    /// Stays true until the first AppendLineG call, which completes the "G1 " left open at the
    /// start of the program.
    /// </summary>
    private bool _firstLine = true;
    /// <summary>
    /// Distance each emitted point is pulled back along the current travel direction; it is reset
    /// on every line from the line-adjust setting, or set to 0 when that setting is off.
    /// </summary>
    private float _adjustLine = 0.12f;
    private double _adjustDirXMm = 1;
    private double _adjustDirYMm = 0;
    /// <summary>
    /// Last move whose power matched the one before it; it is held back and written only when the
    /// power next changes.
    /// </summary>
    private string _lastLine = string.Empty;
    private const long MaxRasterPixels = 32000000L;
    private float _fillAngleDeg;
    private float _over_scanning;
    /// <summary>
    /// Upper limit, in mm, on how far the end of a burn run is pulled back (see the edge trim in
    /// Bitmap_to_GCode).
    /// </summary>
    private double _xScaled_adjust = 0.011f;
    private double _lastY;
    private double _lastX;
    private int _lastS;
    /// <summary>
    /// Counts every scan line, including lines clipped away; its parity picks the sweep direction.
    /// </summary>
    private int _current_line;
    /// <summary>
    /// Offsets of the rendered layer in mm, applied by AppendLineG to every point.
    /// </summary>
    private float _offsetXmm;
    private float _offsetYmm;

    public RasterConverter(GCodeFromSVG.RasterParams parametros)
    {
        InitSystemCulture();
        Parametros = parametros;
    }

    /// <summary>
    /// The culture is set per thread, so this is also called inside Task.Run, whose pool thread
    /// does not inherit the constructor's setting.
    /// </summary>
    private void InitSystemCulture()
    {
        CultureInfo customCulture = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
        customCulture.NumberFormat.NumberDecimalSeparator = ".";
        Thread.CurrentThread.CurrentCulture = customCulture;
    }

    public async Task<StringBuilder> ConvertSvgToGcodeAsync(string svgPath, string layer = "", string header = "",
        SvgLayerRasterizer rasterizer = null)
    {
        // _header is reset here because ConfigureParameters appends its summary line to it.
        _header = header;
        ConfigureParameters();
        return await Task.Run(() =>
        {
            InitSystemCulture();

            var stopwatch = Stopwatch.StartNew();
            var effectiveRasterizer = rasterizer ?? SvgLayerRasterizer.Load(svgPath);
            // Horizontal fill resolution in mm from the settings, or 0.01 mm when it is unset or
            // not positive.
            float res_mm = Globals.GCodeSettings.ResolucaoHorizontalPreenchimentoMm > 0
                ? Globals.GCodeSettings.ResolucaoHorizontalPreenchimentoMm.Value
                : 0.01f;
            var imageFilter = Parametros.imageFilter;
            // The `with` expression makes a copy, so Parametros.imageFilter keeps its own
            // threshold while the clamped _threshold is used here.
            imageFilter = imageFilter with { Threshold = _threshold };
            var resolvedImageFilter = imageFilter;
            // Finer horizontal sampling applies only at 0° and only when neither the raster mode
            // nor the filter needs square pixels.
            bool rasterFill = _fillAngleDeg == 0f && !RasterFillProcessor.NeedsSquarePixels(Parametros.type)
                                                  && !resolvedImageFilter.NeedsSquarePixels;
            // Example: a line spacing that gives 254 dpi is 0.1 mm per pixel; with res_mm 0.01,
            // round(25.4 / 254 / 0.01) = 10, so 2540 is requested. A factor that rounds to 0 is
            // held at 1, giving _dpi.
            int resolucao_raster = rasterFill
                ? _dpi * Math.Max(1, (int)Math.Round(25.4f / _dpi / res_mm))
                : _dpi;
            using var image = effectiveRasterizer.RenderLayer(layer, resolucao_raster, _dpi, MaxRasterPixels);

            stopwatch.Stop();
            DebugLog.WriteLine("Svg2Bitmap time SVGConverter (ms): " + stopwatch.ElapsedMilliseconds);

            // A layer that renders nothing gives an empty builder, without even the header or
            // G21/G90 lines.
            if (image == null)
            {
                _logger.Warning("Camada '{Layer}' não rasterizou nada - preenchimento ignorado.", layer);
                return new StringBuilder();
            }

            // The image's offsets and its actual horizontal pixel density override the configured
            // values before conversion.
            _offsetXmm = image.OffsetXmm;
            _offsetYmm = image.OffsetYmm;
            _resolutionX = image.PixelsPerMmX;

            stopwatch.Restart();
            RasterImageFilter.Apply(image.Bitmap, resolvedImageFilter);
            stopwatch.Stop();

            if (!resolvedImageFilter.IsIdentity)
            {
                DebugLog.WriteLine($"Filtro {resolvedImageFilter.Filter} time SVGConverter (ms): " + stopwatch.ElapsedMilliseconds);
            }

            stopwatch.Restart();
            var gCode = Bitmap_to_GCode(image.Bitmap);
            stopwatch.Stop();
            DebugLog.WriteLine("Bitmap2Gcode time SVGConverter (ms): " + stopwatch.ElapsedMilliseconds);
            return gCode;
        }).ConfigureAwait(false);
    }

    public void ConfigureParameters()
    {
        // Falls back to the medium preset spacing when none is given.
        float resolution_mm = Parametros.lineSpacingMm > 0
            ? Parametros.lineSpacingMm
            : GCodeCommon.GetPresetLineSpacingMm(GCodeCommon.RasterResolution.Media)!.Value;
        _dpi = GCodeCommon.LineSpacingMmToDpi(resolution_mm);
        _resolution = _dpi / 25.4f;
        _resolutionX = _resolution;

        if (Parametros.threshold >= 255) _threshold = 255;
        else if (Parametros.threshold <= 0) _threshold = 0;
        else _threshold = Parametros.threshold;

        _fillAngleDeg = GCodeCommon.NormalizeFillAngleDeg(Parametros.fillAngleDeg);

        // Example: feed 20 gives F1050.
        _speed_on = Parametros.feed * 50 + 50;
        // Two linear ranges: power 0.5 gives 59; power 1 gives 118, since both formulas reach
        // 118.9 there and the cast truncates; power 100 gives 1000.
        _laser_power_on = Parametros.power >= 1
            ? (int)(Parametros.power * 8.9f + 110f)
            : (int)(Parametros.power * 118.9f);
        // Appended, so the summary follows whatever header the caller passed in.
        _header += $";***** Distancia entre linhas: {resolution_mm:0.000}mm | " +
                   $"Tipo: {Parametros.type} | " +
                   $"Limiar: {_threshold} | " +
                   $"Angulo: {_fillAngleDeg:0.0}° *****\r\n";
    }

    private bool IsBurnPixel(byte blue, byte green, byte red, byte alpha) =>
        GCodeCommon.IsBurnPixel(blue, green, red, alpha, _threshold, Parametros.type);

    public StringBuilder Bitmap_to_GCode(SKBitmap bitmapBW)
    {
        // Black-and-white mode tests each pixel against the threshold as it goes; the other modes
        // precompute a per-pixel burn level (0 means off) in a width*height array with no row
        // padding.
        byte[] burnLevels = Parametros.type switch
        {
            GCodeCommon.RasterMode.PretoEBranco => null,
            _ => RasterFillProcessor.ComputeBurnLevels(bitmapBW, Parametros.type, _threshold,
                RasterFillProcessor.PixelPitchMm(_dpi))
        };

        int width = bitmapBW.Width;
        int height = bitmapBW.Height;
        var pixelSpan = bitmapBW.GetPixelSpan();
        int bytesPerPixel = 4;
        int stride_bitmap = bitmapBW.Info.RowBytes;

        StringBuilder gcode_sb = new();
        // Preamble: millimetres, absolute positioning, feed, optional M20, then laser in M4 mode
        // at S0.
        gcode_sb.Append(_header);
        gcode_sb.AppendLine("G21");
        gcode_sb.AppendLine("G90");
        gcode_sb.AppendLine($"F{_speed_on}");
        if (Globals.GCodeSettings.AceleracaoDinamica)
            gcode_sb.AppendLine("M20");
        gcode_sb.AppendLine("M4 S0");
        // Left open without a newline; the first AppendLineG call writes the coordinates that
        // complete this G1.
        gcode_sb.Append("G1 ");

        // Millimetres per pixel on each axis; yFactor is negative, so pixel rows further down map
        // to lower values on the vertical or rotary axis.
        double incY = 1.0f / _resolution;
        double incX = 1.0f / _resolutionX;
        double yFactor = -incY;
        string yOrZAxis = Globals.VerticalAxisLetter.ToString();

        // Overscan distance in mm scales with feed: feed 1050 with an overscan setting of 10 gives
        // 1050 * 10 / 6000 = 1.75.
        _over_scanning = Globals.GCodeSettings.UtilizarOverscanning ? _speed_on * Globals.GCodeSettings.Overscanning.GetValueOrDefault() / 6000f : 0;

        var (dirXPx, dirYPx, normXPx, normYPx) = RasterScanGeometry.GetPixelSpaceDirection(_fillAngleDeg);
        double angleRad = _fillAngleDeg * Math.PI / 180.0;
        double cosAngle = Math.Cos(angleRad);
        double sinAngle = Math.Sin(angleRad);
        // Scan lines are indexed along the normal, so line n passes through n times the normal
        // vector.
        var (minLine, maxLine) = RasterScanGeometry.GetScanLineRange(bitmapBW.Width, bitmapBW.Height, normXPx, normYPx);

        for (int currentLine = minLine; currentLine <= maxLine; currentLine++)
        {
            double originX = currentLine * normXPx;
            double originY = currentLine * normYPx;

            // Lines that miss the bitmap still advance _current_line, so the alternating direction
            // stays tied to the line index.
            if (!RasterScanGeometry.TryClipLineToRect(originX, originY, dirXPx, dirYPx, bitmapBW.Width, bitmapBW.Height,
                    out var startFactor, out var endFactor))
            {
                _current_line++;
                continue;
            }

            // Odd lines run backwards, giving a back-and-forth sweep.
            bool directionReversed = _current_line % 2 != 0;
            _adjustLine = Globals.GCodeSettings.LimitarAjusteLinha ?
                Globals.GCodeSettings.AjusteLinha.GetValueOrDefault() : 0;

            // Direction in mm used for the edge trim, for the line adjustment in AppendLineG and
            // for the overscan.
            double lineDirXMm = directionReversed ? -cosAngle : cosAngle;
            double lineDirYMm = directionReversed ? -sinAngle : sinAngle;
            _adjustDirXMm = lineDirXMm;
            _adjustDirYMm = lineDirYMm;
            byte lastLevel = 0;
            bool hadBurnPixel = false;
            double lastEdgeX = 0,
                lastEdgeY = 0,
                overscanBaseY = 0;
            double factorStep = directionReversed ? -1 : 1;
            // Samples fall on whole steps inside the clipped span and are walked from the end that
            // matches the travel direction.
            double firstFactor = directionReversed ? Math.Floor(endFactor) : Math.Ceiling(startFactor);
            double lastSampledFactor = directionReversed ? Math.Ceiling(startFactor) : Math.Floor(endFactor);
            double travelDirXPx = directionReversed ? -dirXPx : dirXPx;
            double travelDirYPx = directionReversed ? -dirYPx : dirYPx;
            // Shifts a sample centre to the side of the pixel where the head enters it: moving
            // right along X, pixel 5 maps to 5; moving left, it maps to 6.
            double PixelEdgeX(double x) => x + 0.5 - 0.5 * travelDirXPx;
            double PixelEdgeY(double y) => y + 0.5 - 0.5 * travelDirYPx;

            for (double factor = firstFactor;
                 (directionReversed ? factor >= lastSampledFactor : factor <= lastSampledFactor);
                 factor += factorStep)
            {
                double samplePixelXFloat = originX + factor * dirXPx;
                double samplePixelYFloat = originY + factor * dirYPx;
                int samplePixelX = (int)Math.Clamp(Math.Round(samplePixelXFloat), 0, width - 1);
                int samplePixelY = (int)Math.Clamp(Math.Round(samplePixelYFloat), 0, height - 1);

                byte currentLevel;
                if (burnLevels == null)
                {
                    // Offsets assume 4 bytes per pixel in blue, green, red, alpha order, with rows
                    // RowBytes apart.
                    int pos = samplePixelY * stride_bitmap + samplePixelX * bytesPerPixel;
                    currentLevel = IsBurnPixel(pixelSpan[pos], pixelSpan[pos + 1], pixelSpan[pos + 2], pixelSpan[pos + 3])
                        ? byte.MaxValue
                        : (byte)0;
                }
                else
                    currentLevel = burnLevels[samplePixelY * width + samplePixelX];

                // A move is emitted only when the burn level changes, so each run of equal level
                // becomes a single move.
                if (currentLevel != lastLevel)
                {
                    // End of a burn run: the end point is pulled back by at most _xScaled_adjust
                    // and at most half the run length, so a one-pixel run at 0.01 mm per pixel is
                    // trimmed by 0.005 mm.
                    if (lastLevel != 0 && currentLevel == 0)
                    {
                        double xEdgeAdjust = Math.Min(_xScaled_adjust,
                            Math.Abs(factor - overscanBaseY) * incX / 2);
                        AppendLineG(gcode_sb, PixelEdgeX(samplePixelXFloat) * incX - xEdgeAdjust * lineDirXMm,
                            yOrZAxis, PixelEdgeY(samplePixelYFloat) * yFactor - xEdgeAdjust * lineDirYMm,
                            RasterFillProcessor.ScalePower(_laser_power_on, lastLevel));
                    }
                    else if (lastLevel != 0)
                        AppendLineG(gcode_sb, PixelEdgeX(samplePixelXFloat) * incX, yOrZAxis,
                            PixelEdgeY(samplePixelYFloat) * yFactor,
                            RasterFillProcessor.ScalePower(_laser_power_on, lastLevel));
                    else
                    {
                        AppendLineG(gcode_sb, PixelEdgeX(samplePixelXFloat) * incX, yOrZAxis,
                            PixelEdgeY(samplePixelYFloat) * yFactor, _laser_power_off);
                        overscanBaseY = factor;
                    }

                    lastLevel = currentLevel;
                }

                // Tracks the last burning sample for the overscan move.
                if (currentLevel != 0)
                {
                    lastEdgeX = samplePixelXFloat;
                    lastEdgeY = samplePixelYFloat;
                    hadBurnPixel = true;
                }
            }

            // A run still burning at the end of the line is closed one step past the last sample,
            // at the far edge of the last pixel.
            double exitFactor = lastSampledFactor + factorStep;
            double exitSamplePixelXFloat = originX + exitFactor * dirXPx;
            double exitSamplePixelYFloat = originY + exitFactor * dirYPx;
            if (lastLevel != 0)
                AppendLineG(gcode_sb, PixelEdgeX(exitSamplePixelXFloat) * incX, yOrZAxis,
                    PixelEdgeY(exitSamplePixelYFloat) * yFactor,
                    RasterFillProcessor.ScalePower(_laser_power_on, lastLevel));
            // Moves the head on by the overscan distance past the last burned pixel, with the
            // laser off.
            if (hadBurnPixel && _over_scanning != 0)
                AppendLineG(gcode_sb, PixelEdgeX(lastEdgeX) * incX + _over_scanning * lineDirXMm, yOrZAxis,
                    PixelEdgeY(lastEdgeY) * yFactor + _over_scanning * lineDirYMm, _laser_power_off);

            _current_line++;
        }

        // M21 pairs with the M20 in the preamble; then the laser is switched off.
        if (Globals.GCodeSettings.AceleracaoDinamica)
            gcode_sb.AppendLine("M21");
        gcode_sb.AppendLine("M5 S0");
        return gcode_sb;
    }
    /// <summary>
    /// Applies the layer offset (Y is subtracted because machine Y is already negated) and pulls
    /// the point back by _adjustLine along the current direction.
    /// </summary>
    private void AppendLineG(StringBuilder gcode_sb, double x, string y_or_z_, double y, int power)
    {
        x += _offsetXmm;
        y -= _offsetYmm;
        x -= _adjustLine * _adjustDirXMm;
        y -= _adjustLine * _adjustDirYMm;
        // First call: an optional laser-off lead-in point one overscan distance earlier, then the
        // coordinates that complete the open "G1 " line.
        if (_firstLine)
        {
            if (_over_scanning != 0)
            {
                gcode_sb.Append($"X{x - _over_scanning * _adjustDirXMm:0.000} {y_or_z_}{y - _over_scanning * _adjustDirYMm:0.000} S{_laser_power_off}\nG1 ");
            }

            gcode_sb.Append("X");
            gcode_sb.Append($"{x:0.000}");
            gcode_sb.Append(' ' + y_or_z_);
            gcode_sb.Append($"{y:0.000}");
            gcode_sb.Append(" S");
            gcode_sb.Append(power);
            gcode_sb.Append('\n');
            _firstLine = false;
        }
        else
        {
            // Later calls write only the axis words that changed: Y is compared exactly, and X
            // after rounding to 3 decimals.
            StringBuilder linha_aux = new();
            if (_lastY != y)
            {
                linha_aux.Append(y_or_z_).Append($"{y:0.000}");
            }
            if (Math.Round(_lastX, 3) != Math.Round(x, 3))
            {
                linha_aux.Append('X').Append($"{x:0.000}");
            }
            // Moves at unchanged power are buffered in _lastLine rather than written. On a power
            // change the buffered move, which has no S, is written first and then this one, so
            // only the last move before each power change reaches the output.
            if (_lastS != power)
            {
                linha_aux.Append("S");
                linha_aux.Append(power);
                linha_aux.Append("\n");
                if (_lastLine != null && !_lastLine.Contains('S') && !_lastLine.Contains('F'))
                {
                    gcode_sb.Append(_lastLine);
                }
                gcode_sb.Append(linha_aux);
            }
            else
            {
                linha_aux.Append("\n");
            }
            _lastLine = linha_aux.ToString();
        }
        // Stored after every call, the first included, as the reference for the next comparison.
        _lastY = y;
        _lastX = x;
        _lastS = power;
    }
}
