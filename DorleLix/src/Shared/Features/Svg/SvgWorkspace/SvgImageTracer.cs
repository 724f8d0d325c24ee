/*
 * Trace and TracePreview both start from BuildTracedRegions. It decodes the base64 data URI in the
 * image's href and shrinks the bitmap so its longer side is at most MaxTraceDimensionPx.
 * ImageTraceMaskBuilder then splits it into one mask per fill colour, and BitmapContourTracer
 * turns each mask into closed loops of grid points. Trace maps those loops onto the image's x, y,
 * width and height and emits one even-odd path per region. TracePreview draws the same loops at
 * trace size. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Drawing = System.Drawing;
using SkiaSharp;
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// A bitmap already in the document, traced to vector outline curves.
///
/// Only raster data embedded in the image as a base64 data URI is accepted; any other
/// reference is not traced.
/// </summary>
public static class SvgImageTracer
{
    /// <summary>
    /// Normalize only scales down to this cap, never up, so a 1800×600 source is traced on a
    /// 900×300 grid and a 400×300 source stays as it is.
    /// </summary>
    public const int MaxTraceDimensionPx = 900;

    public static SvgElement? Trace(SvgImage image, ImageTraceOptions options)
    {
        var regions = BuildTracedRegions(image, options);
        // A missing result and a result with no surviving region are both answered with null, so
        // no element is produced.
        if (regions is not (var tracedRegions, var width, var height) || tracedRegions.Count == 0)
        {
            return null;
        }

        var paths = new List<SvgPath>();
        foreach (var region in tracedRegions)
        {
            var data = BuildPathData(region.Loops, image, width, height);
            paths.Add(new SvgPath
            {
                PathData = SvgPathBuilder.Parse(data),
                Fill = new SvgColourServer(ParseHexColor(region.FillHex)),
                Stroke = SvgPaintServer.None,
                FillRule = SvgFillRule.EvenOdd,
            });
        }

        // The path coordinates are already in the image's own user space, so the image's
        // transforms are what place the result in the document; an empty collection is used when
        // the image has none.
        var transforms = image.Transforms ?? new global::Svg.Transforms.SvgTransformCollection();

        // A single region needs no group.
        if (paths.Count == 1)
        {
            paths[0].Transforms = transforms;
            return paths[0];
        }

        var group = new SvgGroup { Transforms = transforms };
        foreach (var path in paths)
        {
            group.Children.Add(path);
        }

        return group;
    }

    public static SKBitmap? TracePreview(SvgImage image, ImageTraceOptions options)
    {
        var regions = BuildTracedRegions(image, options);
        if (regions is not (var tracedRegions, var width, var height) || tracedRegions.Count == 0)
        {
            return null;
        }

        // The preview is sized in trace-grid pixels, not in document units, so loop points are
        // drawn without any mapping; the returned bitmap is not disposed here.
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);

        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        foreach (var region in tracedRegions)
        {
            var color = ParseHexColor(region.FillHex);
            // The three-argument colour leaves alpha at 255, so every region is drawn opaque.
            paint.Color = new SKColor(color.R, color.G, color.B);

            using var canvasPath = new SKPath { FillType = SKPathFillType.EvenOdd };
            foreach (var loop in region.Loops)
            {
                if (loop.Count == 0)
                {
                    continue;
                }

                canvasPath.MoveTo(loop[0].X, loop[0].Y);
                for (var i = 1; i < loop.Count; i++)
                {
                    canvasPath.LineTo(loop[i].X, loop[i].Y);
                }

                canvasPath.Close();
            }

            canvas.DrawPath(canvasPath, paint);
        }

        return bitmap;
    }

    private static (List<TracedRegion> Regions, int Width, int Height)? BuildTracedRegions(
        SvgImage image,
        ImageTraceOptions options)
    {
        // BuildPathData scales grid points by these values, so a zero or negative size would
        // collapse every path.
        if (image.Width.Value <= 0 || image.Height.Value <= 0)
        {
            return null;
        }

        var imageBytes = TryDecodeDataUriBytes(image.Href);
        if (imageBytes is null)
        {
            return null;
        }

        using var original = SKBitmap.Decode(imageBytes);
        if (original is null || original.Width <= 0 || original.Height <= 0)
        {
            return null;
        }

        using var normalized = Normalize(original, out var width, out var height);
        var maskRegions = ImageTraceMaskBuilder.BuildMasks(normalized.Bytes, width, height, options);
        var tracedRegions = new List<TracedRegion>();
        foreach (var region in maskRegions)
        {
            // The area threshold is measured on the downscaled grid; a region whose loops all fall
            // below it is left out entirely.
            var loops = BitmapContourTracer.Trace(region.Mask, width, height)
                .Where(loop => BitmapContourTracer.Area(loop) >= options.MinRegionAreaPx)
                .ToList();
            if (loops.Count > 0)
            {
                tracedRegions.Add(new TracedRegion(loops, region.FillHex));
            }
        }

        return (tracedRegions, width, height);
    }

    private static string BuildPathData(
        List<List<BitmapContourTracer.GridPoint>> loops,
        SvgImage image,
        int traceWidth,
        int traceHeight)
    {
        var originX = image.X.Value;
        var originY = image.Y.Value;
        var scaleX = image.Width.Value;
        var scaleY = image.Height.Value;

        var builder = new StringBuilder();
        foreach (var loop in loops)
        {
            for (var i = 0; i < loop.Count; i++)
            {
                var p = loop[i];
                // Grid range 0..traceWidth maps onto X..X+Width: with trace width 300, X 10 and
                // Width 60, grid x 150 becomes 10 + 150/300·60 = 40.
                var x = originX + p.X / (double)traceWidth * scaleX;
                var y = originY + p.Y / (double)traceHeight * scaleY;
                builder.Append(i == 0 ? "M " : "L ");
                // Invariant culture keeps a dot as the decimal mark and "0.###" keeps at most
                // three decimals, so 12.34567 is written as 12.346.
                builder.Append(x.ToString("0.###", CultureInfo.InvariantCulture));
                builder.Append(',');
                builder.Append(y.ToString("0.###", CultureInfo.InvariantCulture));
                builder.Append(' ');
            }

            builder.Append("Z ");
        }

        return builder.ToString();
    }

    private static SKBitmap Normalize(SKBitmap original, out int width, out int height)
    {
        // For 1800×600 the scale is 900/1800 = 0.5, giving 900×300; Math.Max(1, …) keeps a very
        // thin image at least one pixel wide and high.
        var scale = Math.Min(1.0, MaxTraceDimensionPx / (double)Math.Max(original.Width, original.Height));
        width = Math.Max(1, (int)Math.Round(original.Width * scale));
        height = Math.Max(1, (int)Math.Round(original.Height * scale));
        // Drawing into a fresh Rgba8888 unpremultiplied bitmap gives the mask builder one fixed
        // byte layout, whatever the source's pixel format.
        var resized = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));

        using var canvas = new SKCanvas(resized);
        canvas.Clear(SKColors.Transparent);
        using var paint = new SKPaint { FilterQuality = SKFilterQuality.High };
        canvas.DrawBitmap(original, new SKRect(0, 0, width, height), paint);

        return resized;
    }

    private static byte[]? TryDecodeDataUriBytes(string href)
    {
        if (string.IsNullOrEmpty(href) || !href.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The payload is read only after the first comma, and the header before it must name
        // base64; any other data URI yields null.
        var comma = href.IndexOf(',');
        if (comma < 0)
        {
            return null;
        }

        var header = href[..comma];
        if (!header.Contains("base64", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            return Convert.FromBase64String(href[(comma + 1)..]);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static Drawing.Color ParseHexColor(string hex)
    {
        // The first six hex digits after an optional leading '#' are read as red, green and blue
        // pairs, and alpha is always 255.
        hex = hex.TrimStart('#');
        var r = byte.Parse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var g = byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var b = byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

        return Drawing.Color.FromArgb(255, r, g, b);
    }

    private readonly record struct TracedRegion(
        List<List<BitmapContourTracer.GridPoint>> Loops,
        string FillHex);
}
