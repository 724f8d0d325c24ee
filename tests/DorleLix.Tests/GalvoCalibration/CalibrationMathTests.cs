using System.Text;
using DorleLix.Modules.Galvo.Calibration;
using Xunit;

namespace DorleLix.Tests.GalvoCalibration;

public class CalibrationMathTests
{
    static readonly CalibrationPattern Grid5 = new(Size: 5, PitchMm: 7.5);

    static void Near(double expected, double actual, double tol = 1e-6) => Assert.InRange(actual, expected - tol, expected + tol);

    [Fact]
    public void Linear_systems_are_solved_with_row_pivoting_and_singular_ones_give_null()
    {
        // a[0,0] = 0 only solves after a row swap; x = (1, -2, 3).
        var x = LinearAlgebra.Solve3(new double[,] { { 0, 2, 1 }, { 1, 1, 1 }, { 2, -1, 4 } }, new[] { -1.0, 2, 16 });
        Near(1, x[0]); Near(-2, x[1]); Near(3, x[2]);
        Assert.Null(LinearAlgebra.SolveN(new double[,] { { 1, 2 }, { 2, 4 } }, new[] { 1.0, 2 }));
    }

    [Fact]
    public void Homography_from_point_pairs_gives_back_the_known_transform()
    {
        double[] h = { 1.2, 0.1, 5, -0.05, 0.9, -3, 0.001, -0.0005, 1 };
        (double X, double Y)[] src = { (0, 0), (100, 0), (100, 80), (0, 80) };
        var exact = Homography.From4(src, src.Select(p => Homography.Apply(h, p.X, p.Y)).ToArray());
        var grid = Enumerable.Range(0, 9).Select(i => ((double)(i % 3) * 40, (double)(i / 3) * 35)).ToList();
        var fitted = Homography.FitLeastSquares(grid.Select(p => (p, Homography.Apply(h, p.Item1, p.Item2))).ToList());
        var target = Homography.Apply(h, 37, 61);
        foreach (var m in new[] { exact, fitted })
        {
            var p = Homography.Apply(m, 37, 61);
            Near(target.X, p.X); Near(target.Y, p.Y);
            var back = Homography.Inverse(m, target.X, target.Y);
            Near(37, back.X); Near(61, back.Y);
        }
    }

    [Fact]
    public void Marks_are_assigned_to_their_cells_and_strays_and_doubles_are_reported()
    {
        // Scan pixels of each (row, col): a slight perspective of 40 px cells.
        double[] h = { 40, 2, 100, -1.5, 41, 80, 0.002, 0.001, 1 };
        var points = new List<GridAssignment.MarkedPoint>();
        foreach (var (row, col, _, _) in Grid5.Marks())
        {
            if ((row, col) == (1, 3)) continue;                // a mark the scan missed
            var (x, y) = Homography.Apply(h, col, row);
            bool corner = (row % 4 == 0 && col % 4 == 0) || (row, col) == (2, 2);
            // Only the anchors carry their cell; the rest must be placed by position.
            points.Add(new(points.Count, corner ? row : 0, corner ? col : 0, x + 0.3 * (col % 2), y - 0.2 * (row % 2), corner));
        }
        var doubled = Homography.Apply(h, 2, 1);
        points.Add(new(100, 0, 0, doubled.X + 1, doubled.Y, false));
        points.Add(new(101, 0, 0, 1000, 1000, false));

        var result = GridAssignment.Assign(Grid5, points);

        Assert.False(result.IsValid);
        Assert.Equal(new[] { 101 }, result.Outside);
        Assert.Contains(100, result.Conflicts);
        Assert.Equal(2, result.Conflicts.Count);
        foreach (var p in points.Where(p => p.Id < 100))
        {
            var (x, y) = (p.X, p.Y);
            var cell = result.CellOf[p.Id];
            var predicted = Homography.Apply(h, cell.Col, cell.Row);
            Assert.InRange(Math.Abs(predicted.X - x) + Math.Abs(predicted.Y - y), 0, 1);
        }
    }

    static CorrectionFile EmptyCor(double bitsPerMm)
    {
        var bytes = new byte[CorrectionFile.HeaderSize + 65 * 65 * 8];
        Encoding.ASCII.GetBytes("JCZ_COR_2_1").CopyTo(bytes, 0);
        BitConverter.GetBytes(bitsPerMm).CopyTo(bytes, 28);
        return CorrectionFile.Parse(bytes);
    }

    static GridErrors Uniform(double dx, double dy)
    {
        var e = new (double DX, double DY)?[5, 5];
        foreach (var (r, c, _, _) in Grid5.Marks()) e[r, c] = (dx, dy);
        return new GridErrors(Grid5, e);
    }

    [Fact]
    public void Correction_solver_turns_the_measured_error_into_table_bits_through_the_mapping()
    {
        var cor = EmptyCor(100);
        var errors = Uniform(0.1, -0.05);
        errors.ErrorMm[2, 2] = null;                            // filled from its neighbours
        var plain = CorrectionSolver.Solve(cor, new GalvoFieldMapping(100), errors);
        var table = CorrectionFile.Parse(plain.File.ToBytes()).Table;
        Assert.Equal((10, -5), (table.Dx[32, 32], table.Dy[32, 32]));
        Assert.Equal(1, plain.FilledMissingMarks);
        // Node (32, 40) lies 82 mm right of the 15 mm half-grid: it fades to nothing, or keeps
        // growing with the distance when the edge correction is extended.
        Assert.Equal((0, 0), (table.Dx[32, 40], table.Dy[32, 40]));
        var extended = CorrectionSolver.Solve(cor, new GalvoFieldMapping(100), errors, outsideGrid: OutsideGridMode.Proportional).File.Table;
        Assert.Equal((55, -27), (extended.Dx[32, 40], extended.Dy[32, 40]));
        // A corner node whose projection onto the grid's edge rounds a hair past it.
        Assert.Equal((157, -79), (extended.Dx[9, 9], extended.Dy[9, 9]));

        // Swapped axes and mirrored X move the bits to the other axis; gain scales them.
        var swapped = CorrectionSolver.Solve(cor, new GalvoFieldMapping(100, InvertXy: true, FlipX: true), errors, gain: 0.8).File.Table;
        Assert.Equal((4, 8), (swapped.Dx[32, 32], swapped.Dy[32, 32]));

        // A plate found 1 mm to the right adds that shift on every node, inside the grid or not.
        var plate = CorrectionSolver.Solve(cor, new GalvoFieldMapping(100), Uniform(0, 0), plate: new PlateFrameCorrection(0, 1, 0));
        Assert.Equal((100, 0), (plate.File.Table.Dx[32, 40], plate.File.Table.Dy[32, 40]));
        Assert.Equal(1, plate.MaxPlateShiftMm, 6);
    }

    [Fact]
    public void Rigid_part_of_the_cross_errors_is_measured_and_removed()
    {
        double angle = 0.3 * Math.PI / 180, cos = Math.Cos(angle), sin = Math.Sin(angle);
        var e = new (double DX, double DY)?[5, 5];
        foreach (var (r, c, x, y) in Grid5.Marks())
            e[r, c] = (cos * x - sin * y + 0.12 - x, sin * x + cos * y - 0.07 - y);
        var errors = new GridErrors(Grid5, e);

        var (dx, dy, deg) = CalibrationOverlay.RigidPart(errors);
        Near(0.12, dx); Near(-0.07, dy); Near(0.3, deg);
        Assert.InRange(CalibrationOverlay.WithoutRigidPart(errors).MaxMm, 0, 1e-9);
        // The check positions are where the rings really are: mark + error, then the plate frame.
        var real = CalibrationOverlay.RealPositions(errors, new PlateFrameCorrection(0, 2, 3));
        var (_, _, xr, yr) = real.Single(p => p.Row == 0 && p.Col == 4);
        var mark = Grid5.MarkPosition(0, 4);
        Near(cos * mark.XMm - sin * mark.YMm + 2.12, xr); Near(sin * mark.XMm + cos * mark.YMm + 2.93, yr);
    }
}
