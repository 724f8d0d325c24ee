using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// One measured plate edge: which side, its pixel direction and
/// line.
/// </summary>
public sealed record PlateEdge(
    PlateSide Side,
    (double X, double Y) Start,
    (double X, double Y) End,
    double RotationDeg,
    int Points,
    double RmsPx)
{
    /// <summary>
    /// Optional axis-extent fields; callers that build positional edges only
    /// get an empty notch list.
    /// </summary>
    public PlateAxisSide Axis { get; init; }
    public double DistancePx { get; init; }            // R(s) − R(0), px
    public IReadOnlyList<(double X, double Y)> NotchesPx { get; init; } = Array.Empty<(double, double)>();
}

/// <summary>
/// The plate's true centre minus the measured bounding-box centre.
/// Both in mm, both raw. Widths are as measured along the plate's own axes,
/// so a rotated plate does not inflate the numbers.
/// </summary>
public sealed record PlateOffset(
    double? OffsetXMm,               // along the X axis
    double? OffsetYMm,               // along the Y axis
    double? MeasuredWidthGridMm,     // along the X axis, grid mm
    double? MeasuredHeightGridMm,    // along the Y axis, grid mm
    bool Inferred,                   // any width came from a sibling's by-product, not its own marks
    bool SizeLooksSwapped)           // entered WxH does not match measured width:height
{
    /// <summary>Galvo distortion along X, measured at the plate footprint. Null if undefined.</summary>
    public double? ScaleXPercent(double widthMm) =>
        MeasuredWidthGridMm is { } w && w > 0 ? (widthMm / w - 1.0) * 100.0 : null;
    /// <summary>
    /// For example, 100 mm entered with 98 mm measured gives about +2.04%.
    /// </summary>
    public double? ScaleYPercent(double heightMm) =>
        MeasuredHeightGridMm is { } h && h > 0 ? (heightMm / h - 1.0) * 100.0 : null;
}

/// <summary>
/// Plate orientation and pin side, from marks already proven. No
/// file I/O here, so this type stays a plain value.
/// </summary>
public sealed record PlateAlignmentResult(
    double RotationDeg,
    double SpreadDeg,
    IReadOnlyList<PlateEdge> Edges)
{
    /// <summary>Grid px per mm along X, from the printed X run. Gates pin-side judgement.</summary>
    public double GridPxPerMmX { get; init; }
    /// <summary>Grid px per mm along Y, from the printed Y run. Gates pin-side judgement.</summary>
    public double GridPxPerMmY { get; init; }

    /// <summary>An edge on one side and its opposite — the rotation is trustworthy only then.</summary>
    public bool HasOppositePair =>
        (Has(PlateSide.Left) && Has(PlateSide.Right)) ||
        (Has(PlateSide.Top) && Has(PlateSide.Bottom));

    private bool Has(PlateSide side) => Edges.Any(e => e.Side == side);

    /// <summary>
    /// Pin side from the edge carrying both notches, whichever of the four it
    /// is. Null when no grid scale is known or when not exactly one axis side
    /// carries a notch pair about 80 mm apart.
    /// </summary>
    public PlateAxisSide? PinSide
    {
        get
        {
            double pxPerMm = (GridPxPerMmX + GridPxPerMmY) / 2.0;
            // This also rejects NaN.
            if (!(pxPerMm > 0)) return null;
            // Notch spacing must be within 70 to 90 mm. Several edges on one axis side count once.
            var sides = Edges
                .Where(e => e.NotchesPx.Count == 2 &&
                            Math.Abs(Distance(e.NotchesPx[0], e.NotchesPx[1]) / pxPerMm - 80.0) <= 10.0)
                .Select(e => e.Axis)
                .Distinct()
                .ToList();
            // Returns null when no axis side or more than one qualifies.
            return sides.Count == 1 ? sides[0] : null;
        }
    }

    private static double Distance((double X, double Y) p, (double X, double Y) q) =>
        Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y));

    /// <summary>
    /// Grid px per mm along X/Y from one axis's run length crossed with the
    /// entered plate size along that same axis.
    /// </summary>
    public (double? px, double? py) PlateScale(double widthMm, double heightMm)
    {
        // Only the first edge per axis side is used.
        double? D(PlateAxisSide side) => Edges.FirstOrDefault(e => e.Axis == side)?.DistancePx;
        // For example, 420 px + 420 px over 100 mm gives 8.4 px/mm.
        double? Scale(double? plus, double? minus, double sizeMm) =>
            plus is { } a && minus is double { } b && sizeMm > 0 ? (a + b) / sizeMm : null;

        return (Scale(D(PlateAxisSide.PlusX),  D(PlateAxisSide.MinusX), widthMm),
                Scale(D(PlateAxisSide.PlusY),  D(PlateAxisSide.MinusY), heightMm));
    }

    /// <summary>
    /// Widths and centres are plate-positional: each width uses the
    /// scale measured along that same positional axis. A sibling axis's scale
    /// may fill in for an axis that lacks one of its own marks; the result is
    /// then flagged Inferred.
    /// </summary>
    public PlateOffset? Offset(double widthMm, double heightMm)
    {
        // This also rejects NaN and negative sizes.
        if (!(widthMm > 0) || !(heightMm > 0)) return null;

        double? D(PlateAxisSide side) => Edges.FirstOrDefault(e => e.Axis == side)?.DistancePx;

        // One axis: plus/minus distances along the axis's own column, with the
        // entered size along the same axis and a fallback scale when this axis
        // has no scale of its own.
        double? Axis(double? plus, double? minus, double? br, double? kOther, double gridK, double sizeMm, out bool inferred)
        {
            inferred = false;
            // With neither side measured, this axis has no offset and is not flagged inferred.
            if (plus is null && minus is null) return null;
            // Fallback order is this axis's own scale, then the sibling axis's scale, then the
            // printed grid scale. Anything but its own marks flags the axis as inferred.
            double by = br ?? kOther ?? gridK;
            // Without a usable positive scale this axis has no offset.
            if (!(by > 0)) return null;
            if (br is null) inferred = true;
            // A missing side is rebuilt from the entered size at scale "by" minus the opposite
            // side. The offset is half the difference between the two sides, in mm. For example,
            // with plus 400 px, minus 440 px and 100 mm at 8.4 px/mm: (440 − 400) / 2 / 8.4 ≈ 2.38
            // mm.
            double pxW = plus ?? (sizeMm * by - minus!.Value);
            double pxH = minus ?? (sizeMm * by - plus!.Value);
            return (pxH - pxW) / 2.0 / by;
        }

        double? t = D(PlateAxisSide.PlusX);
        double? u = D(PlateAxisSide.MinusX);
        double? vPlus = D(PlateAxisSide.PlusY);
        double? vMinus = D(PlateAxisSide.MinusY);
        if (t is null && u is null && vPlus is null && vMinus is null) return null;

        // Each axis's two prints' combined span converts to a scale by its own
        // entered size — the X+/X− pair by the entered width, the Y+/Y− pair by
        // the entered height. The measured span ratio decides which way round
        // the two sizes go, nothing more.
        double? gx = (t is not null && u is not null) ? (t.Value + u.Value) / widthMm : null;
        double? gy = (vPlus is not null && vMinus is not null) ? (vPlus.Value + vMinus.Value) / heightMm : null;
        double? xy = Axis(t, u, gx, gy, GridPxPerMmX, widthMm, out bool inferX);
        double? yx = Axis(vPlus, vMinus, gy, gx, GridPxPerMmY, heightMm, out bool inferY);
        bool transposedBy = false;
        // The orientation test is skipped when width and height differ by under about 2%, since
        // the span ratio cannot tell them apart then.
        if (gx is not null && gy is not null && Math.Abs(Math.Log(widthMm / heightMm)) > 0.02)
        {
            // gx and gy are both non-null only when all four distances exist, so these values are
            // present.
            double ratioMeasured = (t!.Value + u!.Value) / (vPlus!.Value + vMinus!.Value);
            // Swapped when the measured span ratio is closer to height:width than to width:height.
            // For example, 100x50 mm entered with spans of 400 px and 800 px gives 0.5, which
            // matches height:width.
            transposedBy = Math.Abs(Math.Log(ratioMeasured / (heightMm / widthMm))) <
                           Math.Abs(Math.Log(ratioMeasured / (widthMm / heightMm)));
        }

        // This is the measured width in grid mm. It needs both X sides and a positive grid scale.
        double? sweepLines = ((t is not null && u is not null) && GridPxPerMmX > 0) ? (t.Value + u.Value) / GridPxPerMmX : null;
        double? stepLines = ((vPlus is not null && vMinus is not null) && GridPxPerMmY > 0) ? (vPlus.Value + vMinus.Value) / GridPxPerMmY : null;
        return new PlateOffset(xy, yx, sweepLines, stepLines, inferX || inferY, transposedBy);
    }
}
