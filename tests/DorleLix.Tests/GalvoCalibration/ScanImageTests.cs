/*
 * Draws grayscale scans from a known rotation, mirror and offset, then checks that
 * ScanMarkDetector and PlateAlignment read that placement back. Place maps pattern millimetres (+Y
 * up) to pixels of a Size × Size image centred in the middle. Draw runs stroke polylines through
 * Place into an ink map and turns it into gray bytes. The mark test compares each found or
 * predicted mark with Place's exact pixel; the plate test fills its pixels directly from the
 * inverse turn.
 */
using DorleLix.Modules.Galvo.Calibration;
using Xunit;

namespace DorleLix.Tests.GalvoCalibration;

/// <summary>Scans drawn here from a known placement, read back by the detectors.</summary>
public class ScanImageTests
{
    /// <summary>
    /// With 8 px/mm the 360 px side spans 45 mm, centred on the pattern's origin.
    /// </summary>
    const int Size = 360;
    const double PxPerMm = 8;

    /// <summary>Pixel of a template point (mm, +Y up) turned by <paramref name="deg"/>, optionally mirrored.</summary>
    static (double X, double Y) Place((double X, double Y) p, double deg, bool mirrored)
    {
        // Turns counter-clockwise in the +Y-up frame; the mirror negates X after the turn, so
        // mirrored scans keep the same angle.
        double a = deg * Math.PI / 180, x = Math.Cos(a) * p.X - Math.Sin(a) * p.Y, y = Math.Sin(a) * p.X + Math.Cos(a) * p.Y;
        // Y is subtracted because pixel rows grow downward: (1, 0) mm at 0°, not mirrored, lands
        // on (188, 180).
        return (Size / 2.0 + (mirrored ? -x : x) * PxPerMm, Size / 2.0 - y * PxPerMm);
    }

    /// <summary>Dark 0.25 mm strokes on light paper, antialiased by the distance to each segment.</summary>
    static byte[] Draw(IEnumerable<IReadOnlyList<(double x, double y)>> strokes, double deg, bool mirrored)
    {
        // Ink coverage from 0 to 1 per pixel, merged with Max so crossing strokes never exceed
        // full ink.
        var ink = new double[Size * Size];
        // Half of the 0.25 mm stroke in pixels: 0.125 × 8 = 1 px.
        double half = 0.125 * PxPerMm;
        foreach (var s in strokes)
            for (int k = 1; k < s.Count; k++)
            {
                var (a, b) = (Place(s[k - 1], deg, mirrored), Place(s[k], deg, mirrored));
                // len2 has a floor so a segment of two equal points does not divide by zero.
                double dx = b.X - a.X, dy = b.Y - a.Y, len2 = Math.Max(dx * dx + dy * dy, 1e-12);
                // The segment's box grown by 3 px, more than the 1 px half-width plus the falloff,
                // so every touched pixel is visited.
                for (int y = (int)(Math.Min(a.Y, b.Y) - 3); y <= Math.Max(a.Y, b.Y) + 3; y++)
                    for (int x = (int)(Math.Min(a.X, b.X) - 3); x <= Math.Max(a.X, b.X) + 3; x++)
                    {
                        // t projects the pixel centre onto the segment; clamping it gives round
                        // ends.
                        double t = Math.Clamp(((x + 0.5 - a.X) * dx + (y + 0.5 - a.Y) * dy) / len2, 0, 1);
                        double d = Math.Sqrt(Math.Pow(x + 0.5 - a.X - t * dx, 2) + Math.Pow(y + 0.5 - a.Y - t * dy, 2));
                        // Coverage falls from 1 at d = 0.5 px to 0 at d = 1.5 px; d = 1 px gives
                        // 0.5.
                        ink[y * Size + x] = Math.Max(ink[y * Size + x], Math.Clamp(half + 0.5 - d, 0, 1));
                    }
            }
        // Paper reads 225 and full ink 35.
        return ink.Select(v => (byte)(225 - 190 * v)).ToArray();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Scan_marks_land_in_their_pattern_cells_with_the_orientation_read_from_the_ticks(bool mirrored)
    {
        // Strokes of 49 points count as rings; one whose centroid lies within 0.5 mm of mark (1,
        // 3) is dropped, all others stay.
        var pattern = new CalibrationPattern(Size: 5);
        var missing = pattern.MarkPosition(1, 3);
        // The ring of (row 1, col 3) was not engraved; every other stroke was.
        var strokes = pattern.BuildStrokes().Where(s => s.Count != 49 || Math.Abs(s.Average(p => p.x) - missing.XMm) + Math.Abs(s.Average(p => p.y) - missing.YMm) > 0.5);

        var detection = ScanMarkDetector.Detect(Draw(strokes, 3, mirrored), Size, Size, pattern);

        Assert.NotNull(detection);
        Assert.True(detection.OrientationFromMarks);
        Assert.Equal(mirrored, detection.Mirrored);
        // 25 marks less the one ring left out.
        Assert.Equal(24, detection.FoundCount);
        Assert.Null(detection.Pixels[1, 3]);
        foreach (var (row, col, x, y) in pattern.Marks())
        {
            var truth = Place((x, y), 3, mirrored);
            // A mark not found falls back to its predicted pixel, so (1, 3) must also be predicted
            // within 0.6 px.
            var seen = detection.Pixels[row, col] ?? detection.Predicted[row, col];
            Assert.InRange(Math.Abs(seen.X - truth.X) + Math.Abs(seen.Y - truth.Y), 0, 0.6);
        }
    }

    [Fact]
    public void Plate_edges_give_the_plate_rotation_sides_and_offset_against_the_printed_grid()
    {
        // A 100 × 80 mm plate turned 2° and 3 mm to +X of an upright 5 × 5 grid of 15 mm.
        const int w = 560, h = 480;
        const double s = 4, turn = 2 * Math.PI / 180;
        (double X, double Y) Px(double x, double y) => (w / 2.0 + s * x, h / 2.0 - s * y);
        var gray = new byte[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Pixel centre to mm from the plate's centre, which sits 3 mm to +X of the image
                // centre.
                double mx = (x + 0.5 - w / 2.0) / s - 3, my = (h / 2.0 - y - 0.5) / s;
                // Turns back by 2° into the plate's axes; inside the 100 × 80 mm box the pixel is
                // bright (200), elsewhere dark (40).
                double u = Math.Cos(turn) * mx + Math.Sin(turn) * my, v = -Math.Sin(turn) * mx + Math.Cos(turn) * my;
                gray[y * w + x] = (byte)(Math.Abs(u) <= 50 && Math.Abs(v) <= 40 ? 200 : 40);
            }
        var marks = new CalibrationPattern(Size: 5, PitchMm: 15).Marks().Select(m => ((m.x, m.y), Px(m.x, m.y))).ToList();

        var result = PlateAlignment.Estimate(gray, w, h, marks, mirrored: false);

        Assert.NotNull(result);
        Assert.Equal(4, result.Edges.Select(e => e.Axis).Distinct().Count());
        Assert.True(result.HasOppositePair);
        // Counter-clockwise with +Y up reads as a positive rotation.
        Assert.InRange(result.RotationDeg, 1.9, 2.1);
        var (sx, sy) = result.PlateScale(100, 80);
        // The plate's sides measured against 4 px/mm.
        Assert.InRange(sx.Value, 3.95, 4.05);
        Assert.InRange(sy.Value, 3.95, 4.05);
        var offset = result.Offset(100, 80);
        // The plate's 3 mm shift to +X reads as an offset of −3 mm.
        Assert.InRange(offset.OffsetXMm.Value, -3.2, -2.8);
        Assert.InRange(offset.OffsetYMm.Value, -0.2, 0.2);
        Assert.False(offset.SizeLooksSwapped);
    }
}
