/*
 * Turns a list of G-code preview points into a SkiaSharp bitmap and records the millimetre window
 * and pixel scale it used. GenerateBitmap finds the bounds of the points whose mode is switched
 * on, widens them to the calibrated table when one is set, and picks pixels-per-mm from
 * ReferenceSize. It then draws a line for each pair of consecutive points, coloured by the end
 * point's mode and faded by its intensity. Callers read DrawingMinXmm/DrawingMinYmm and Scale
 * afterwards to map millimetres to bitmap pixels. The bitmap can also be written to a PNG or
 * replaced by one read from disk.
 */
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace DorleLix.Modules.Shared.Features.Gcode;

/// <summary>
/// Visual description of one preview layer: its geometry, brush and stroke settings.
/// </summary>
public sealed class GCodePreviewLayerVisual
{
    /// <summary>Pre-built geometry, in world millimetres.</summary>
    public Avalonia.Media.Geometry Geometry { get; init; }

    /// <summary>
    /// Gray unless the initializer sets another brush.
    /// </summary>
    public Avalonia.Media.IBrush Brush { get; init; } = Avalonia.Media.Brushes.Gray;

    /// <summary>Width of the telemetry stroke, in world millimetres. Independent of zoom — the caller scales screen thickness.</summary>
    public double StrokeThicknessMm { get; init; }

    /// <summary>Line cap used for the telemetry stroke.</summary>
    public Avalonia.Media.PenLineCap LineCap { get; init; } = Avalonia.Media.PenLineCap.Square;

    /// <summary>Lower bound the caller applies when it converts the width to screen pixels, so a zoomed-out preview stays visible.</summary>
    public double MinScreenPx { get; init; }
}

public class GCodePreview
{
    public float DrawingWidthMm { get; private set; }
    public float DrawingHeightMm { get; private set; }

    // Dimensões totais do desenho (em mm).
    public float DrawingMinXmm { get; private set; }
    public float DrawingMinYmm { get; private set; }
    public float DrawingMaxXmm { get; private set; }
    public float DrawingMaxYmm { get; private set; }

    // Calibração da mesa: quando definida, o espaço da prévia cobre a mesa inteira.
    public float? CalibrationMinX { get; set; }
    public float? CalibrationMaxX { get; set; }
    public float? CalibrationMinY { get; set; }
    public float? CalibrationMaxY { get; set; }

    /// <summary>
    /// Only the pixels are left out of JSON; the bounds, flags and scale around it still serialize.
    /// </summary>
    [JsonIgnore]
    public SKBitmap Bitmap { get; private set; } = new(1, 1);

    public bool DrawCutting { get; set; } = true;
    public bool DrawContour { get; set; } = true;
    public bool DrawEngraving { get; set; } = true;
    public bool DrawMovement { get; set; } = true;
    /// <summary>
    /// Pixel length the longer side of the drawing area is fitted to.
    /// </summary>
    public float ReferenceSize { get; set; } = 1000;
    /// <summary>
    /// Pixels per millimetre; GenerateBitmap overwrites it on every call.
    /// </summary>
    public float Scale { get; set; } = 1.0f;

    /// <summary>
    /// Lowest alpha used for strokes that carry intensity, so faint engraving stays visible. 56 ≈ 22%.
    /// </summary>
    public byte MinimumVisibleAlpha { get; set; } = 56;

    /// <summary>
    /// Gera a imagem da prévia. O espaço é dimensionado pelo envelope da gravação e, quando definida, pela mesa calibrada.
    /// </summary>
    public SKBitmap GenerateBitmap(List<PreviewLine> previewLines)
    {
        // Empty or null input resets every bound to a 1×1 mm window at scale 1, so readers of
        // these properties never see values from an earlier drawing.
        if (previewLines == null || previewLines.Count == 0)
        {
            Scale = 1.0f;
            DrawingWidthMm = 1f;
            DrawingHeightMm = 1f;
            DrawingMinXmm = 0f;
            DrawingMinYmm = 0f;
            DrawingMaxXmm = 1f;
            DrawingMaxYmm = 1f;
            Bitmap = new SKBitmap(1, 1);
            return Bitmap;
        }

        // Envelope da gravação visível: só conta o que será desenhado.
        var visibleLines = previewLines.Where(p => ShouldIncludeInPreviewBounds(p.mode)).ToList();
        // Falls back to all points when every mode is hidden, so the Min/Max calls below never run
        // on an empty sequence.
        var linesForBounds = visibleLines.Count > 0 ? visibleLines : previewLines;

        // Calibration only counts when all four edges are set.
        bool hasCalibration = CalibrationMinX.HasValue && CalibrationMaxX.HasValue
                              && CalibrationMinY.HasValue && CalibrationMaxY.HasValue;

        // Margem mínima de 1mm ao redor do desenho.
        var minX = linesForBounds.Min(p => p.posX) - 1f;
        var minY = linesForBounds.Min(p => p.posY) - 1f;
        var maxX = linesForBounds.Max(p => p.posX) + 1f;
        var maxY = linesForBounds.Max(p => p.posY) + 1f;

        // With a table, the margin grows to 2 mm and the window becomes the union of table and
        // artwork: table 0..300, art -5..40 gives -7..300.
        if (hasCalibration)
        {
            var artMinX = linesForBounds.Min(p => p.posX);
            var artMaxX = linesForBounds.Max(p => p.posX);
            var artMinY = linesForBounds.Min(p => p.posY);
            var artMaxY = linesForBounds.Max(p => p.posY);

            minX = Math.Min(CalibrationMinX!.Value, artMinX - 2f);
            maxX = Math.Max(CalibrationMaxX!.Value, artMaxX + 2f);
            minY = Math.Min(CalibrationMinY!.Value, artMinY - 2f);
            maxY = Math.Max(CalibrationMaxY!.Value, artMaxY + 2f);
        }

        // At least 1 mm, so the division for Scale never divides by zero.
        var width = Math.Max(maxX - minX, 1f);
        var height = Math.Max(maxY - minY, 1f);

        DrawingWidthMm = width;
        DrawingHeightMm = height;

        // Fits the longer side to ReferenceSize but never below 1 px/mm: 200×100 mm gives 1000/200
        // = 5; a 5000 mm side stays at 1, giving a bitmap over 5000 px wide.
        Scale = Math.Max(1f, ReferenceSize / Math.Max(width, height));

        // Stroke in pixels grows with scale: Scale 50 gives ceil(9) = 9 px and a pad of 3.5 px, or
        // 0.07 mm, on each side, so thick strokes at the edge are not clipped. Scale 5 gives the 2
        // px floor and no pad.
        var strokePreview = Math.Max(2.0f, (float)Math.Ceiling(Scale * 0.18f));
        var padPreviewPixels = Math.Max(0f, strokePreview - 2f) / 2f;
        if (padPreviewPixels > 0f)
        {
            minX -= padPreviewPixels / Scale;
            minY -= padPreviewPixels / Scale;
            maxX += padPreviewPixels / Scale;
            maxY += padPreviewPixels / Scale;
            width = Math.Max(maxX - minX, 1f);
            height = Math.Max(maxY - minY, 1f);
            DrawingWidthMm = width;
            DrawingHeightMm = height;
        }

        // Stored after padding, so pixel = (mm − DrawingMinXmm) × Scale holds for the finished
        // bitmap.
        DrawingMinXmm = minX;
        DrawingMinYmm = minY;
        DrawingMaxXmm = maxX;
        DrawingMaxYmm = maxY;

        // The extra pixel keeps a point lying exactly on the max edge inside the bitmap.
        int iWidth = (int)Math.Ceiling(width * Scale) + 1;
        int iHeight = (int)Math.Ceiling(height * Scale) + 1;

        var bitmap = new SKBitmap(iWidth, iHeight);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);

            var paint = new SKPaint { Color = SKColors.Gray, IsAntialias = true, Style = SKPaintStyle.Fill, StrokeWidth = strokePreview };


            // Taken over all points, hidden modes included. A maximum of 0 makes every segment go
            // through the zero-alpha branch.
            int max = (int)previewLines.Max(p => p.intensity);

            // Each segment runs from point i to point i+1 and takes its mode and intensity from
            // the end point.
            int startIndex = previewLines.Count;
            for (int i = 0; i < startIndex - 1; i++)
            {
                var p1 = previewLines[i];
                var p2 = previewLines[i + 1];

                // Skip drawing based on visibility flags
                switch (p2.mode)
                {
                    case GcodeMode.Corte when !DrawCutting:
                    case GcodeMode.Contorno when !DrawContour:
                    case GcodeMode.Preenchimento when !DrawEngraving:
                    case GcodeMode.None when !DrawMovement:
                        continue;
                }

                var color = GcodeModeColorMapper.GetColor(p2.mode);

                // Intensity 500 of max 1000 gives 127; intensity 100 gives 25, which the floor
                // below raises to 56.
                int alpha = CalculateAlpha((int)p2.intensity, max);

                var x1 = (p1.posX - minX) * Scale;
                var y1 = (p1.posY - minY) * Scale;
                var x2 = (p2.posX - minX) * Scale;
                var y2 = (p2.posY - minY) * Scale;

                // Zero-intensity segments are drawn at 30% of the mode colour's own alpha: 255
                // becomes 76.
                if (alpha == 0)
                {
                    //desenha os linhas de movimento.
                    paint.Color = new SKColor(color.Red, color.Green, color.Blue, (byte)(color.Alpha * 0.3f));
                    canvas.DrawLine(x1, y1, x2, y2, paint);
                }
                else
                {
                    //desenha os linhas de corte.
                    paint.Color = new SKColor(color.Red, color.Green, color.Blue, (byte)Math.Max(alpha, (int)MinimumVisibleAlpha));
                    canvas.DrawLine(x1, y1, x2, y2, paint);
                }


            }
        }

        Bitmap = bitmap;
        return bitmap;
    }

    /// <summary>
    /// Uses the same switches as the drawing loop, so hidden modes do not stretch the bounds. Any
    /// other mode counts as hidden.
    /// </summary>
    private bool ShouldIncludeInPreviewBounds(GcodeMode mode)
        => mode switch
        {
            GcodeMode.Corte => DrawCutting,
            GcodeMode.Contorno => DrawContour,
            GcodeMode.Preenchimento => DrawEngraving,
            GcodeMode.None => DrawMovement,
            _ => false
        };





    /// <summary>
    /// The delete comes first because File.OpenWrite does not truncate, and a shorter PNG would
    /// otherwise leave old bytes at the end.
    /// </summary>
    public void SaveBitmapToFile(string filePath)
    {
        using var image = SKImage.FromBitmap(Bitmap);

        File.Delete(filePath);

        using (var fs = File.OpenWrite(filePath))
        {
            image.Encode(SKEncodedImageFormat.Png, 100).SaveTo(fs);
        }
    }

    /// <summary>
    /// Replaces Bitmap only after a full decode; any failure throws and keeps the old one. Scale
    /// and the drawing bounds are not touched, so they still describe the last GenerateBitmap call.
    /// </summary>
    public void LoadBitmapFromFile(string filePath)
    {
        if (filePath == null) throw new NullReferenceException("Caminho da prévia do G-Code não foi definido.");

        if (!File.Exists(filePath)) throw new FileNotFoundException("O arquivo especificado não foi encontrado.", filePath);
        using var stream = File.OpenRead(filePath);
        using var codec = SKCodec.Create(stream) ?? throw new InvalidOperationException("Não foi possível decodificar o arquivo especificado.");
        var info = codec.Info;
        var bitmap = new SKBitmap(info.Width, info.Height);


        if (codec.GetPixels(bitmap.Info, bitmap.GetPixels()) is not SKCodecResult.Success)
        {
            throw new InvalidOperationException("Não foi possível decodificar o arquivo especificado.");
        }

        Bitmap = bitmap;
    }

    /// <summary>
    /// Integer division: 255 × intensity / max. A zero maximum throws DivideByZeroException, which
    /// the catch turns into alpha 0.
    /// </summary>
    private int CalculateAlpha(int intensity, int maxIntensity)
    {
        try
        {
            return 255 * intensity / maxIntensity;
        }
        catch
        {
            return 0;
        }
    }
}
