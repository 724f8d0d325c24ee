using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleLix.Modules.Galvo.Calibration;

/// <param name="ShapeErrors">What the drawn shape comes out at, measured how wide and how skewed it is by the circles at its corners.</param>
/// <param name="Landing">Where the whole design lands, and how far it is turned.</param>
/// <param name="Rings">How many of the circles were both visible and measurable.</param>
/// <param name="PerspectivePercent">How far the design converges with distance, measured by comparing the two near corners' measured pitch with the expected pitch.</param>
public sealed record PlateCorrectionMeasurement(
    GridErrors ShapeErrors,
    PlateFrameCorrection Landing,
    int Rings,
    double PerspectivePercent)
{
    /// <summary>The perspective limit, in percent, above which the capture is treated as a photo.</summary>
    public const double PhotoPerspectivePercent = 0.5;

    /// <summary><see cref="PerspectivePercent"/> is past 0.5%: the capture looks like a free-space photo rather than a flat scan of the plate.</summary>
    public bool LooksLikeAPhoto
        => PerspectivePercent > PhotoPerspectivePercent;
}

/// <summary>
/// A ring the programme drew, set against where the mark was to have gone.
/// </summary>
/// <param name="Row">With <paramref name="Col"/>, says which ring of the design this is.</param>
/// <param name="ErrorXMm">How far the mark lands from its theoretical ring sideways, in mm.</param>
/// <param name="ErrorYMm">How far the mark lands from its theoretical ring up or down, in mm.</param>
public sealed record CheckRingError(int Row, int Col, double ErrorXMm, double ErrorYMm)
{
    /// <summary>How far the ring is from where it ought to be.</summary>
    public double Length
        => Math.Sqrt(ErrorXMm * ErrorXMm + ErrorYMm * ErrorYMm);
}

/// <param name="Unmatched">Marks noted on the board, not tied to a ring of the design - nothing to compare them with.</param>
public sealed record CheckResiduals(
    IReadOnlyList<CheckRingError> Rings,
    int Unmatched)
{
    /// <summary>What the whole lot is off by at once - shown alongside the per-ring error rather than taken away from it, so any shape in what is left over stays plain to see.</summary>
    public (double X, double Y) Mean
        => Rings.Count == 0
            ? (0, 0)
            : (Rings.Average(r => r.ErrorXMm), Rings.Average(r => r.ErrorYMm));

    /// <summary>Root mean square of the ring errors.</summary>
    public double Rms
        => Rings.Count == 0
            ? 0
            : Math.Sqrt(Rings.Average(r => r.Length * r.Length));

    /// <summary>
    /// This is the spread of the ring errors about their shared Mean, so one common shift drops
    /// out. Errors (1,0) and (3,0) give Mean (2,0) and Rms √5 ≈ 2.24, but this gives 1.
    /// </summary>
    public double RmsWithoutMean
    {
        get
        {
            // With no rings it returns 0, because Average throws on an empty sequence.
            if (Rings.Count == 0) return 0;
            // Mean is read once here, so it is not worked out again for every ring.
            var (mx, my) = Mean;
            return Math.Sqrt(Rings.Average(r =>
                (r.ErrorXMm - mx) * (r.ErrorXMm - mx) + (r.ErrorYMm - my) * (r.ErrorYMm - my)));
        }
    }

    /// <summary>
    /// This is the ring with the largest error length, or null when there are no rings.
    /// </summary>
    public CheckRingError? Worst
        => Rings.Count == 0 ? null : Rings.MaxBy(r => r.Length);

    /// <summary>How many rings lie within the given tolerance, in mm.</summary>
    public int WithinTolerance(double toleranceMm)
        => Rings.Count(r => r.Length <= toleranceMm);
}
