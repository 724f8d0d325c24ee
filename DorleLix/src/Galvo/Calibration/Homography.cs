using System;
using System.Linq;
using System.Collections.Generic;

namespace DorleLix.Modules.Galvo.Calibration
{
    /// <summary>Transformação projetiva (homografia) entre o plano da camera e o plano do gabarito do galvo.</summary>
    internal static class Homography
    {
        /// <summary>
        /// matriz 3x3 (linha 3 fixa em [0, 0, 1]) que leva cada <paramref name="src"/> ao ponto de
        /// mesmo indice em <paramref name="dst"/>. Com 4 pares e exata; com 5 ou mais e o ajuste por
        /// minimos quadrados normalizado usado na calibracao. Null se os pares forem degenerados.
        /// </summary>
        public static double[] From4(
            (double X, double Y)[] src,
            (double X, double Y)[] dst)
            => FitLeastSquares(src.Zip(dst, (s, d) => (s, d)).ToList());

        /// <summary>
        /// Ajuste por minimos quadrados normalizado: cada par define duas equacoes lineares em oito
        /// incognitas, com os pontos de destino tomados depois da translacao para o centroide e da
        /// normalizacao pela dispersao media, para os valores ficarem na mesma ordem de grandeza.
        /// Null se o sistema for degenerado.
        /// </summary>
        public static double[] FitLeastSquares(IReadOnlyList<((double X, double Y) src, (double X, double Y) dst)> pairs)
        {
            // The centroid and the mean L1 spread normalise only the destination points; source
            // points enter the rows unscaled. An empty list makes Average throw rather than return
            // null.
            double sx = pairs.Average(p => p.dst.X), sy = pairs.Average(p => p.dst.Y);
            double scale = pairs.Average(p => Math.Abs(p.dst.X - sx) + Math.Abs(p.dst.Y - sy));
            // A spread of zero means every destination is the same point, so no transform can be
            // fitted.
            if (scale <= 0) return null;

            var ata = new double[8, 8];
            var atb = new double[8];
            foreach (var pr in pairs)
            {
                double x = pr.src.X, y = pr.src.Y;
                double u = (pr.dst.X - sx) / scale, v = (pr.dst.Y - sy) / scale;
                // This row comes from u*(G*x + H*y + 1) = A*x + B*y + C, with the ninth entry
                // fixed at 1. Each pair gives this row and the one below.
                double[] rowU = { x, y, 1, 0, 0, 0, -u * x, -u * y };
                double[] rowV = { 0, 0, 0, x, y, 1, -v * x, -v * y };
                Accumulate(ata, atb, rowU, u);
                Accumulate(ata, atb, rowV, v);
            }

            // solution holds A..H in the normalised destination frame. The array below maps it
            // back to real destination units.
            var solution = LinearAlgebra.SolveN(ata, atb);
            if (solution == null) return null;

            // termos da translacao: scale*(A*x + B*y + C) + sx*(G*x + H*y) + sx   (e a do v idem com F e D).
            return new[]
            {
                solution[0] * scale + sx * solution[6],
                solution[1] * scale + sx * solution[7],
                solution[2] * scale + sx,
                solution[3] * scale + sy * solution[6],
                solution[4] * scale + sy * solution[7],
                solution[5] * scale + sy,
                solution[6],
                solution[7],
                1,
            };
        }

        /// <summary>Aplica a homografia a um ponto, com a divisao projetiva.</summary>
        public static (double X, double Y) Apply(double[] h, double x, double y)
        {
            // w is zero for points that this homography sends to infinity. The division then
            // yields infinities or NaN.
            double w = h[6] * x + h[7] * y + h[8];
            return ((h[0] * x + h[1] * y + h[2]) / w, (h[3] * x + h[4] * y + h[5]) / w);
        }

        /// <summary>Aplica a inversa da homografia: do gabarito do galvo de volta para a camera.</summary>
        public static (double X, double Y) Inverse(double[] h, double u, double v)
        {
            // Rearranging u*w = h0*x + h1*y + h2, and v*w in the same way, gives a 2x2 linear
            // system in x and y, solved below by Cramer's rule.
            double a = h[0] - u * h[6], b = h[1] - u * h[7], e = u * h[8] - h[2];
            double c = h[3] - v * h[6], d = h[4] - v * h[7], f = v * h[8] - h[5];
            // A zero determinant means no single camera point maps to (u, v).
            double det = a * d - b * c;
            return ((e * d - b * f) / det, (a * f - e * c) / det);
        }

        /// <summary>
        /// Builds the normal equations: ata gets row-transpose times row and atb gets row times
        /// rhs, so solving ata*s = atb gives the least-squares answer.
        /// </summary>
        private static void Accumulate(double[,] ata, double[] atb, double[] row, double rhs)
        {
            for (int i = 0; i < 8; i++)
            {
                atb[i] += row[i] * rhs;
                for (int j = 0; j < 8; j++) ata[i, j] += row[i] * row[j];
            }
        }
    }
}
