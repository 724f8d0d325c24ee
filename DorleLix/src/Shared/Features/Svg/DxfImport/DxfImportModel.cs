namespace DorleLix.Modules.Shared.Features.Svg.DxfImport;

/// <summary>A point in drawing coordinates, as the spline sampler works with them.</summary>
internal readonly record struct Vec3(double X, double Y, double Z);

/// <summary>A point in millimetres, DXF orientation (y up).</summary>
internal readonly record struct Pt(double X, double Y);

/// <summary>A straight segment from the previous point to <see cref="To"/>.</summary>
internal record Seg(Pt To);

/// <summary>
/// An elliptical arc from the previous point to <see cref="Seg.To"/>. The ellipse is the image of
/// the unit circle under Center + cos(t)·AxisU + sin(t)·AxisV, so a circle seen through a
/// non-uniform block scale is still exact.
/// </summary>
internal sealed record ArcSeg(Pt To, Pt Center, Pt AxisU, Pt AxisV, bool IsLargeArc, bool CounterClockwise)
    : Seg(To)
{
    /// <summary>
    /// Radii of the ellipse (major first) and the angle of its major axis in radians, from the
    /// singular values of the [AxisU AxisV] matrix.
    /// </summary>
    public (double Rx, double Ry, double Rotation) PrincipalAxes()
    {
        double a = AxisU.X, b = AxisV.X, c = AxisU.Y, d = AxisV.Y;
        // M·Mᵀ is symmetric; its eigenvalues are the squared radii.
        double s11 = a * a + b * b, s12 = a * c + b * d, s22 = c * c + d * d;
        double root = Math.Sqrt((s11 - s22) * (s11 - s22) + 4 * s12 * s12);
        double rx = Math.Sqrt(Math.Max((s11 + s22 + root) / 2, 0));
        double ry = Math.Sqrt(Math.Max((s11 + s22 - root) / 2, 0));
        double rotation = 0.5 * Math.Atan2(2 * s12, s11 - s22);
        return (rx, ry, rotation);
    }
}

/// <summary>One connected run of segments starting at <see cref="Start"/>.</summary>
internal sealed record Contour(Pt Start, List<Seg> Segments, bool Closed);

/// <summary>Bounds of the drawing in millimetres, DXF orientation.</summary>
internal readonly record struct Extents(double MinX, double MinY, double MaxX, double MaxY)
{
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
}

/// <summary>Something the writer draws in a layer.</summary>
internal abstract record ImportedShape;

/// <summary>Stroked outlines; Color is an SVG colour such as #FF0000.</summary>
internal sealed record ImportedPath(IReadOnlyList<Contour> Contours, string Color) : ImportedShape;

/// <summary>
/// A text block. X and Y are the first line's anchor on its baseline, in millimetres (DXF
/// orientation); later lines go LineSpacingMm further down the page.
/// </summary>
internal sealed record ImportedText(
    double X,
    double Y,
    string FontFamily,
    double FontSizeMm,
    string Color,
    TextAnchor Anchor,
    double RotationDeg,
    IReadOnlyList<string> Lines,
    double LineSpacingMm) : ImportedShape;
