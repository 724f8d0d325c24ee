namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// The production ring, flattened to plate-frame millimeters
/// (<c>ThorLabsCamera.ScanProductionRing</c>): the targets that read, target centres predicted
/// where they were unreadable, lattice extremes, and the per-image marks.
/// Orientation is handled once, here, at the measurement boundary — camera pixels are dropped
/// beyond it.
/// </summary>
public sealed class ScanDetection
{
    /// <summary>
    /// Null entries are slots with no readable target; FoundCount counts the rest.
    /// </summary>
    public (double X, double Y)?[,] Pixels { get; }
    public (double X, double Y)[,] Predicted { get; }
    /// <summary>
    /// Whether the image needed a horizontal mirror to reach the real plate orientation.
    /// <c>OrientationFromMarks</c> reports whether the marks actually decided the value — a
    /// <c>false</c> with <c>!OrientationFromMarks</c> is *unverified*, not proven un-mirrored.
    /// </summary>
    public bool Mirrored { get; }

    /// <summary>
    /// Whether <see cref="Mirrored"/> came from the marks rather than from the
    /// default-with-no-information path. See <see cref="Mirrored"/>.
    /// </summary>
    public bool OrientationFromMarks { get; }

    /// <summary>
    /// Ring radius in the production layout, in pixels.
    /// </summary>
    public double RingRadiusPx { get; }

    /// <summary>
    /// The produced lattice's extent along each axis, in lattice units. The two axes are
    /// reported separately, because the plate may be larger in one direction than the other.
    /// </summary>
    public (int X, int Y) LatticeExtent { get; init; }

    /// <summary>Native-unit count the image was produced under.</summary>
    public int NativeCount { get; init; }

    /// <summary>Whether the image came out larger than the controlled pattern. The lattice's
    /// covered extent is compared per axis (longer against longer, shorter against shorter),
    /// with at most one lattice unit of margin.</summary>
    public bool IsLargerThanPattern(int columns, int? rows = null)
    {
        // Rows defaults to columns, a square pattern. Extents are compared sorted, so orientation
        // does not matter. Extent (12, 9) against 10 × 8 exceeds 10 + 1 and counts as larger,
        // while (11, 9) does not.
        int rowsCount = rows ?? columns;
        return Math.Max(LatticeExtent.X, LatticeExtent.Y) > Math.Max(rowsCount, columns) + 1 ||
               Math.Min(LatticeExtent.X, LatticeExtent.Y) > Math.Min(rowsCount, columns) + 1;
    }

    /// <summary>
    /// LatticeExtent and NativeCount are not set here. Unless an initializer sets them, they stay
    /// (0, 0) and 0.
    /// </summary>
    public ScanDetection((double Px, double Py)?[,] pixels, (double X, double Y)[,] predicted, bool mirrored, bool orientationFromMarks, double ringRadiusPx)
    {
        Pixels = pixels;
        Predicted = predicted;
        // When mirrored, ForMeasurement negates X only and keeps Y.
        Mirrored = mirrored;
        OrientationFromMarks = orientationFromMarks;
        RingRadiusPx = ringRadiusPx;
    }

    /// <summary>How many of the slots produced a target.</summary>
    public int FoundCount => Pixels.Cast<(double Px, double Py)?>().Count(p => p.HasValue);

    /// <summary>Maps a detected pixel into the measurement frame (mirrored, when needed).</summary>
    public (double X, double Y) ForMeasurement((double Px, double Py) pixel) =>
        Mirrored ? (-pixel.Px, pixel.Py) : pixel;
}
