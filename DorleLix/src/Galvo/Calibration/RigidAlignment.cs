namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// Best rigid transform (rotation + translation, no scale) between two point sets, in least squares.
/// Used where a similarity (with scale) would hide exactly the error being measured.
/// </summary>
public static class RigidAlignment
{
    /// <summary>Rotated (and translated) copy of <paramref name="measured"/>, minimizing Σ‖result − commanded‖².</summary>
    public static (double X, double Y)[] Align(IReadOnlyList<(double X, double Y)> measured, IReadOnlyList<(double X, double Y)> commanded)
    {
        // Pairs are matched by index, so both lists must have the same length; at least 2 pairs
        // are needed.
        if (measured.Count != commanded.Count || measured.Count < 2)
            throw new ArgumentException("São necessários ao menos 2 pares de pontos.");

        var measuredCx = measured.Average(p => p.X);
        var measuredCy = measured.Average(p => p.Y);
        var commandedCx = commanded.Average(p => p.X);
        var commandedCy = commanded.Average(p => p.Y);

        double cross = 0, dot = 0;
        for (var i = 0; i < measured.Count; i++)
        {
            var mx = measured[i].X - measuredCx;
            var my = measured[i].Y - measuredCy;
            var cx = commanded[i].X - commandedCx;
            var cy = commanded[i].Y - commandedCy;
            dot += mx * cx + my * cy;
            cross += mx * cy - my * cx;
        }

        // Closed-form 2D least-squares rotation: atan2(Σ cross, Σ dot) of the centered points.
        // Scale is not fitted, so any scale error stays in the residual.
        var angle = Math.Atan2(cross, dot); // best rotation, closed form
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);

        var result = new (double X, double Y)[measured.Count];
        for (var i = 0; i < measured.Count; i++)
        {
            var mx = measured[i].X - measuredCx;
            var my = measured[i].Y - measuredCy;
            // Rotates about the measured centroid and places the result on the commanded centroid,
            // so the two centroids coincide.
            result[i] = (cos * mx - sin * my + commandedCx, sin * mx + cos * my + commandedCy);
        }

        return result;
    }
}
