namespace DorleLix.Modules.Galvo.Calibration;

public static partial class ScanMarkDetector
{
    /// <summary>
    /// Completes a prepared shape: recovers the empty cells by template, prunes the recovered
    /// cells that sit off the model, reads the orientation and turns the grid (i, j) into the
    /// pattern's (row, column).
    /// </summary>
    private static ScanDetection Finish(PreparedShape prepared)
    {
        var grid = prepared.Grid;
        int nI = prepared.NI, nJ = prepared.NJ;
        // The cells the lattice (or the homography) already held are native: pruning spares them.
        var native = new bool[nI, nJ];
        for (var i = 0; i < nI; i++)
            for (var j = 0; j < nJ; j++)
                native[i, j] = grid[i, j] is not null;

        RecoverByTemplate(grid, prepared.Model, prepared.Weight, prepared.Width, prepared.Height, prepared.Ring, prepared.Points);
        var model = PruneOffModel(grid, prepared.Model, native) ?? prepared.Model;
        var orientation = FindOrientation(prepared.Others, model, nI, nJ, prepared.Pattern.Columns);

        var pattern = prepared.Pattern;
        var pixels = new (double X, double Y)?[pattern.Rows, pattern.Columns];
        var predicted = new (double X, double Y)[pattern.Rows, pattern.Columns];
        for (var i = 0; i < nI; i++)
            for (var j = 0; j < nJ; j++)
            {
                var (row, col) = orientation.ToPattern(i, j, nI, nJ, pattern.Rows);
                pixels[row, col] = grid[i, j];
                predicted[row, col] = model.Predict(j, i);
            }

        // The lattice extent is told along the pattern's X and Y, as the orientation read them.
        var xAlongJ = orientation.PlusXSide % 2 == 1;
        return new ScanDetection(pixels, predicted, orientation.Mirrored, orientation.FromMarks, prepared.RingRadius)
        {
            LatticeExtent = xAlongJ ? (prepared.Extent.J, prepared.Extent.I) : (prepared.Extent.I, prepared.Extent.J),
            NativeCount = prepared.NativeCount,
        };
    }
}
