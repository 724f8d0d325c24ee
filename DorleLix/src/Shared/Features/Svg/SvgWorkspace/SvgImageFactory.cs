using System;
using Avalonia;
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Builds an <see cref="SvgImage"/> element to be appended to a document. The picture is
/// fit inside the work area - scaled down only, never up - centered on the area, and held
/// with its aspect ratio intact.
/// </summary>
public static class SvgImageFactory
{
    // 96 CSS px per inch expressed in millimetres.
    private const double MmPerPixel = 25.4 / 96.0;

    /// <param name="parentToMm">Transform from the parent's user space into millimetres.</param>
    /// <param name="workAreaLocalMm">The work area expressed in millimetres in that space.</param>
    public static SvgImage? CreateImage(
        byte[] imageBytes,
        string mimeType,
        int pixelWidth,
        int pixelHeight,
        Matrix parentToMm,
        Rect workAreaLocalMm)
    {
        // A null result means nothing to add. A transform without an inverse cannot carry the
        // millimetre box back into the parent's space.
        if (imageBytes.Length == 0
            || pixelWidth <= 0
            || pixelHeight <= 0
            || workAreaLocalMm.Width <= 0
            || workAreaLocalMm.Height <= 0
            || !parentToMm.TryInvert(out var mmToParent))
        {
            return null;
        }

        // Example: a 960×480 px picture is 254×127 mm.
        var natural = new Size(pixelWidth * MmPerPixel, pixelHeight * MmPerPixel);
        // The outer Min with 1 only ever shrinks the picture. Example: in a 200×300 mm area, scale
        // = min(1, 200/254, 300/127) ≈ 0.787, giving about 200×100 mm.
        var scale = Math.Min(1, Math.Min(
            workAreaLocalMm.Width / natural.Width,
            workAreaLocalMm.Height / natural.Height));
        var size = new Size(natural.Width * scale, natural.Height * scale);
        var origin = new Point(
            workAreaLocalMm.X + (workAreaLocalMm.Width - size.Width) / 2,
            workAreaLocalMm.Y + (workAreaLocalMm.Height - size.Height) / 2);
        var far = new Point(origin.X + size.Width, origin.Y + size.Height);
        // A mirroring transform can place b left of or above a, so the Min and Abs below keep the
        // box positive.
        var a = mmToParent.Transform(origin);
        var b = mmToParent.Transform(far);

        return new SvgImage
        {
            X = User(Math.Min(a.X, b.X)),
            Y = User(Math.Min(a.Y, b.Y)),
            Width = User(Math.Abs(b.X - a.X)),
            Height = User(Math.Abs(b.Y - a.Y)),
            Href = $"data:{mimeType};base64,{Convert.ToBase64String(imageBytes)}",
            AspectRatio = new SvgAspectRatio(SvgPreserveAspectRatio.none),
        };
    }

    /// <summary>
    /// A missing or unrecognised extension falls back to PNG.
    /// </summary>
    public static string ResolveMimeType(string path) =>
        System.IO.Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            _ => "image/png",
        };

    private static SvgUnit User(double value) => new(SvgUnitType.User, (float)value);
}
