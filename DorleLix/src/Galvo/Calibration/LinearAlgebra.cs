namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>Sistemas lineares densos pequenos das calibrações.</summary>
internal static class LinearAlgebra
{
    /// <summary>Pivô abaixo desta fração do maior coeficiente conta como sistema singular.</summary>
    private const double SingularTolerance = 1e-12;

    public static double[]? Solve3(double[,] a, double[] b) => SolveN(a, b);

    /// <summary>
    /// Resolve a·x = b por eliminação de Gauss com pivoteamento parcial; a e b são alterados.
    /// Null quando o sistema é singular.
    /// </summary>
    public static double[]? SolveN(double[,] a, double[] b)
    {
        int n = b.Length;
        double scale = 0;
        foreach (var v in a) scale = Math.Max(scale, Math.Abs(v));
        for (int k = 0; k < n; k++)
        {
            int pivot = k;
            for (int i = k + 1; i < n; i++)
                if (Math.Abs(a[i, k]) > Math.Abs(a[pivot, k])) pivot = i;
            // Also catches a zero matrix and NaN.
            if (!(Math.Abs(a[pivot, k]) > SingularTolerance * scale)) return null;
            if (pivot != k)
            {
                for (int j = k; j < n; j++) (a[k, j], a[pivot, j]) = (a[pivot, j], a[k, j]);
                (b[k], b[pivot]) = (b[pivot], b[k]);
            }
            for (int i = k + 1; i < n; i++)
            {
                double f = a[i, k] / a[k, k];
                for (int j = k; j < n; j++) a[i, j] -= f * a[k, j];
                b[i] -= f * b[k];
            }
        }
        var x = new double[n];
        for (int i = n - 1; i >= 0; i--)
        {
            double sum = b[i];
            for (int j = i + 1; j < n; j++) sum -= a[i, j] * x[j];
            x[i] = sum / a[i, i];
        }
        return x;
    }
}
