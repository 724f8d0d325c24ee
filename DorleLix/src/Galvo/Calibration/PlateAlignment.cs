using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// Alinhamento do prato pela foto. As marcas impressas dão o quadro da grade (passo e ângulo)
/// e, casadas com a régua do ref.json (CalibrationPattern), um affine de mm para pixel.
///
/// As bordas do prato são localizadas por perfis normais a cada lado, partindo do centro da
/// grade. Cada perfil escolhe o maior salto entre prato e fundo, e cada lado vira uma reta.
/// Cada reta traz seu ângulo em relação à grade, sua distância ao centro e os pinos achados
/// ao longo dela.
/// </summary>
public static class PlateAlignment
{
    const int ProfilesPerSide = 90;
    const double MinContrast = 25; // niveis de cinza
    const double MaxRotationDeg = 10.0;

    public const double PinSpacingMm = 80.0;
    public const double PinSpacingToleranceMm = 10.0;
    const double NotchProbeDepthMm = 2.5;
    const double MinNotchWidthMm = 3.0;
    const double MaxNotchWidthMm = 15.0;

    public static PlateAlignmentResult? Estimate(
        byte[] gray, int width, int height,
        ScanDetection detection, CalibrationPattern pattern)
    {
        return Estimate(gray, width, height,
            pattern.Marks()
                .Where(m => detection.Pixels[m.row, m.col] != null)
                .Select(m => ((m.x, m.y), detection.Pixels[m.row, m.col]!.Value))
                .ToList(),
            detection.Mirrored);
    }

    /// <summary>Casa por (rx, ry) em mm com a posição em pixel de cada marca.</summary>
    public static PlateAlignmentResult? Estimate(
        byte[] gray, int width, int height,
        IReadOnlyList<((double Rx, double Ry) Ref, (double X, double Y) Pixel)> marks,
        bool mirrored)
    { // mirrored: a gravação é espelhada em relação à imagem
        // Bilinear and the samplers index gray as row-major width × height, so a mismatched buffer
        // is rejected here.
        if (gray.Length != width * height)
        {
            throw new ArgumentException("Tamanho da imagem não bate com os pixels.");
        }

        var anchor = GridFrame(marks.Select(static m => m.Pixel).ToList());
        if (anchor is not { } g || FitAffine(marks) is not { } affine)
        {
            return null;
        }

        var (ux, uy, c) = affine;
        // The centre is replaced by the affine translation (the pixel of rx = ry = 0), so
        // distances are measured from the plate origin. Angle and extents still come from the
        // marks.
        g = g with { Center = c };
        var u = Unit(ux);
        var v = Unit(uy);

        var (plate, background) = Levels(gray, width, height, g);
        // The mean length of the two affine columns is pixels per mm, not the grid pitch.
        // FindNotches uses it to turn its mm depth and widths into pixels.
        var pitch = (Length(ux) + Length(uy)) / 2;
        var edges = new List<PlateEdge>();
        foreach (var (side, line) in FindEdges(gray, width, height, g))
        {
            // WrapQuarter folds the gap between the grid angle and the fitted line into (-45°,
            // 45°]. That makes any of the four sides, in either line direction, comparable.
            // Example: grid 0°, line at 92° gives -92°, which wraps to -2°.
            var degrees = WrapQuarter(g.AngleRad - Math.Atan2(line.Dir.Y, line.Dir.X)) * 180 / Math.PI;
            if (Math.Abs(degrees) > MaxRotationDeg)
            {
                continue;
            }

            if (mirrored)
            {
                // With a mirrored engraving, rotation in the image has the opposite sign in
                // engraving coordinates.
                degrees = -degrees; // a galvo varre mirrorX: positivo na imagem é negativo de gravação
            }

            var normal = (X: -line.Dir.Y, Y: line.Dir.X);
            var distance = (line.Start.X - g.Center.X) * normal.X +
                           (line.Start.Y - g.Center.Y) * normal.Y;
            // The normal is flipped so it always points outward and DistancePx is never negative.
            if (distance < 0)
            {
                normal = (-normal.X, -normal.Y);
                distance = -distance;
            }

            var cosU = normal.X * u.X + normal.Y * u.Y;
            var cosV = normal.X * v.X + normal.Y * v.Y;
            // The side is named by the grid axis that the outward normal lies closest to, with +rx
            // as Right and +ry as Top.
            var axis = Math.Abs(cosU) >= Math.Abs(cosV)
                ? cosU > 0 ? PlateAxisSide.PlusX : PlateAxisSide.MinusX
                : cosV > 0 ? PlateAxisSide.PlusY : PlateAxisSide.MinusY;

            edges.Add(new PlateEdge(
                side, line.Start, line.End, degrees, line.Inliers, line.RmsPx)
            {
                Axis = axis,
                DistancePx = distance,
                NotchesPx = FindNotches(gray, width, height, line, g.Center, pitch,
                    plate, background),
            });
        }

        if (edges.Count == 0)
        {
            return null;
        }

        // The result reports the mean rotation of the sides found and the spread between their
        // extremes.
        var average = edges.Average(e => e.RotationDeg);
        var spread = edges.Max(e => e.RotationDeg) - edges.Min(e => e.RotationDeg);
        return new PlateAlignmentResult(average, spread, edges)
        {
            GridPxPerMmX = Length(ux),
            GridPxPerMmY = Length(uy),
        };
    }

    /// <summary>
    /// Affine de mm para pixel por mínimos quadrados: devolve a coluna de rx, a de ry e a
    /// translação (o pixel de rx = ry = 0).
    /// </summary>
    static ((double X, double Y) Ux, (double X, double Y) Uy, (double X, double Y) Center)? FitAffine(
        IReadOnlyList<((double Rx, double Ry) Ref, (double X, double Y) Pixel)> marks)
    {
        // Three unknowns per coordinate need at least three marks.
        if (marks.Count < 3)
        {
            return null;
        }

        double sxx = 0, sxy = 0, sx = 0, syy = 0, sy = 0, n = marks.Count;
        double bx0 = 0, bx1 = 0, bx2 = 0, by0 = 0, by1 = 0, by2 = 0;
        foreach (var ((rx, ry), (px, py)) in marks)
        {
            sxx += rx * rx;
            sxy += rx * ry;
            sx += rx;
            syy += ry * ry;
            sy += ry;
            bx0 += rx * px;
            bx1 += ry * px;
            bx2 += px;
            by0 += rx * py;
            by1 += ry * py;
            by2 += py;
        }

        var normal = new double[,] { { sxx, sxy, sx }, { sxy, syy, sy }, { sx, sy, n } };
        // Both coordinates share one normal matrix. Collinear or coincident marks make it
        // singular, and then there is no fit.
        if (Solve3(normal, bx0, bx1, bx2) is not { } solvedX ||
            Solve3(normal, by0, by1, by2) is not { } solvedY)
        {
            return null;
        }

        return ((solvedX.A, solvedY.A), (solvedX.B, solvedY.B), (solvedX.C, solvedY.C));
    }

    /// <summary>Sistema 3x3 pela regra de Cramer; nada quando a matriz é singular.</summary>
    static (double A, double B, double C)? Solve3(double[,] m, double r0, double r1, double r2)
    {
        var det = Determinant3(m);
        // The singularity test uses an absolute threshold on the determinant of the sums. It is
        // not scaled to the mm range.
        if (Math.Abs(det) < 1e-12)
        {
            return null;
        }

        var rhs = new[] { r0, r1, r2 };

        double Column(int column)
        {
            var replaced = (double[,])m.Clone();
            for (int row = 0; row < 3; row++)
            {
                replaced[row, column] = rhs[row];
            }

            return Determinant3(replaced) / det;
        }

        return (Column(0), Column(1), Column(2));
    }

    static double Length((double X, double Y) v) => Math.Sqrt(v.X * v.X + v.Y * v.Y);

    static (double X, double Y) Unit((double X, double Y) v)
    {
        var length = Length(v);
        return length > 0 ? (v.X / length, v.Y / length) : (0, 0);
    }

    /// <summary>Quadro da grade pelas marcas: passo mediano do vizinho mais próximo, ângulo pela
    /// média de 4θ entre quase-vizinhos (período de 90°), centro e meias-extensões nos eixos da grade.</summary>
    static Frame? GridFrame(IReadOnlyList<(double X, double Y)> marks)
    {
        if (marks.Count < 4)
        {
            return null;
        }

        // Passo mediano pelo vizinho mais proximo.
        var nearest = new List<double>(marks.Count);
        for (int i = 0; i < marks.Count; i++)
        {
            var d = double.MaxValue;
            for (int j = 0; j < marks.Count; j++)
            {
                if (i != j)
                {
                    d = Math.Min(d, Distance(marks[i], marks[j]));
                }
            }

            nearest.Add(d);
        }

        var unit = Median(nearest);
        // Duplicate marks give a nearest distance of 0. A zero median pitch rejects the frame.
        if (!(unit > 0))
        {
            return null;
        }

        // Angulo da grade pelos angulos entre quase-vizinhos.
        var sin = 0.0;
        var cos = 0.0;
        var support = 0;
        for (int i = 0; i < marks.Count; i++)
        {
            for (int j = i + 1; j < marks.Count; j++)
            {
                var (a, b) = (marks[i], marks[j]);
                var d = Distance(a, b);
                // The 0.75–1.25 band keeps only direct neighbours. Diagonals sit at about 1.41
                // pitch and would pull the 4θ mean off the grid axes.
                if (d < 0.75 * unit || d > 1.25 * unit)
                {
                    continue;
                }

                var t = Math.Atan2(b.Y - a.Y, b.X - a.X);
                sin += Math.Sin(4 * t);
                cos += Math.Cos(4 * t);
                support++;
            }
        }

        // Fewer than four neighbour pairs are taken as too little support for an angle.
        if (support < 4)
        {
            return null;
        }

        // Each neighbour angle is taken four times, so directions 90° apart fall together and it
        // doesn't matter which neighbour a pair points to. Example: a pair at 92° gives 368° ≡ 8°,
        // and 8°/4 = 2°. The result lies in (-45°, 45°].
        var angle = Math.Atan2(sin, cos) / 4;
        var center = (marks.Average(p => p.X), marks.Average(p => p.Y));
        var (ca, sa) = (Math.Cos(angle), Math.Sin(angle));

        return new Frame(
            Center: center,
            AngleRad: angle,
            HalfA: marks.Max(p => Math.Abs((p.X - center.Item1) * ca + (p.Y - center.Item2) * sa)),
            HalfB: marks.Max(p => Math.Abs(-(p.X - center.Item1) * sa + (p.Y - center.Item2) * ca)),
            PitchPx: unit);
    }

    static double Distance((double X, double Y) p, (double X, double Y) q) =>
        Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y));

    /// <summary>
    /// Bordas do prato ao longo de cada um dos quatro lados esperados. Sem contraste de 25
    /// níveis entre prato e fundo não há nenhuma; lados sem reta ou inclinados demais ficam de fora.
    /// </summary>
    internal static IReadOnlyList<(PlateSide Side, Line Line)> FindEdges(
        byte[] gray, int width, int height, Frame g)
    {
        var edges = new List<(PlateSide, Line)>();
        var (plate, background) = Levels(gray, width, height, g);
        var contrast = plate - background;
        // NaN shows up when the disk or the border gave no samples. Either case, like weak
        // contrast, yields no edges.
        if (double.IsNaN(contrast) || Math.Abs(contrast) < MinContrast)
        {
            return edges;
        }

        var u = (Math.Cos(g.AngleRad), Math.Sin(g.AngleRad));
        var v = (-Math.Sin(g.AngleRad), Math.Cos(g.AngleRad));
        // The averaging window is half a grid pitch, never under 4 samples.
        int window = Math.Max(4, (int)Math.Round(0.50 * g.PitchPx));
        var sides = new (PlateSide Side, (double X, double Y) Normal, (double X, double Y) Tangent,
            double HalfSpan, double HalfReach)[]
        {
            (PlateSide.Right, u, v, g.HalfA, g.HalfB),
            (PlateSide.Left, Neg(u), v, g.HalfA, g.HalfB),
            (PlateSide.Bottom, v, u, g.HalfB, g.HalfA),
            (PlateSide.Top, Neg(v), u, g.HalfB, g.HalfA),
        };

        foreach (var (side, normal, tangent, halfSpan, halfReach) in sides)
        {
            var points = new List<(double, double)>();
            for (int i = 0; i < ProfilesPerSide; i++)
            {
                // Centros das faixas ao longo do lado.
                var offset = (-1 + (2.0 * (i + 0.5)) / ProfilesPerSide) * halfReach;
                var origin = (
                    g.Center.X + offset * tangent.X,
                    g.Center.Y + offset * tangent.Y);
                var edge = FindEdge(gray, width, height, origin, normal,
                    start: 0.30 * halfSpan, window: window, contrast: contrast);
                if (edge != null)
                {
                    points.Add((origin.Item1 + edge.Value * normal.X,
                        origin.Item2 + edge.Value * normal.Y));
                }
            }

            // At least a quarter of the 90 profiles (22 points) must survive for a side to count.
            var line = FitLine(points, ProfilesPerSide / 4);
            if (line == null)
            {
                continue;
            }

            // A reta tem de seguir a tangente do lado a menos de 10°.
            if (Math.Abs(line.Value.Dir.X * tangent.X + line.Value.Dir.Y * tangent.Y) <
                Math.Cos(MaxRotationDeg * Math.PI / 180))
            {
                continue;
            }

            edges.Add((side, line.Value));
        }

        return edges;
    }

    /// <summary>Niveis de cinza do prato (disco no centro da grade) e do fundo (borda da tela).</summary>
    static (double Plate, double Background) Levels(
        byte[] gray, int width, int height, Frame g)
    {
        // The plate disk has a radius of a quarter of the smaller half-extent, so it stays inside
        // the grid.
        var plate = SampleDisk(gray, width, height, g.Center, 0.25 * Math.Min(g.HalfA, g.HalfB));
        var background = SampleBorder(gray, width, height);
        return (Median(plate), Median(background));
    }

    /// <summary>
    /// Pinos ao longo de uma aresta ja encontrada. Uma sonda corre paralela a aresta, 2,5 mm para
    /// dentro do prato; cada trecho mais perto do fundo do que do prato, com 3 a 15 mm, vira um
    /// pino no seu meio. Trechos que tocam uma ponta da aresta ficam de fora.
    /// </summary>
    internal static IReadOnlyList<(double X, double Y)> FindNotches(
        byte[] gray, int width, int height, Line line, (double X, double Y) inside,
        double pxPerMm, double plateLevel, double backgroundLevel)
    {
        var notches = new List<(double, double)>();
        if (!(pxPerMm > 0) || Math.Abs(plateLevel - backgroundLevel) < MinContrast)
        {
            return notches;
        }

        var dir = line.Dir;
        var toInside = (-dir.Y, dir.X);
        // The probe side is chosen to face the grid centre, whatever direction the fitted line
        // has.
        if (toInside.Item1 * (inside.Item1 - line.Start.X) +
            toInside.Item2 * (inside.Item2 - line.Start.Y) < 0)
        {
            toInside = (-toInside.Item1, -toInside.Item2);
        }

        double depth = NotchProbeDepthMm * pxPerMm;
        // The probe step is 0.25 mm but never under half a pixel.
        double step = Math.Max(0.5, 0.25 * pxPerMm);
        double length = Math.Sqrt((line.End.Item1 - line.Start.Item1) *
                                 (line.End.Item1 - line.Start.Item1) +
                                 (line.End.Item2 - line.Start.Item2) *
                                 (line.End.Item2 - line.Start.Item2));

        double? runStart = null;
        double runEnd = 0;

        void Close(bool touchesEnd)
        {
            if (runStart is not { } start)
            {
                return;
            }

            // A run from its first to its last sample spans one step more than runEnd - start.
            // Example: 4 px/mm gives step 1 px, and a run over t = 20..35 is (15 + 1) / 4 = 4 mm,
            // so there is a pin at t = 27.5.
            var widthMm = (runEnd - start + step) / pxPerMm;
            // Trecho que toca uma ponta da aresta nao e pino.
            if (!touchesEnd && start > 0 && widthMm >= MinNotchWidthMm &&
                widthMm <= MaxNotchWidthMm)
            {
                var mid = (start + runEnd) / 2;
                notches.Add((line.Start.Item1 + mid * dir.X, line.Start.Item2 + mid * dir.Y));
            }

            runStart = null;
        }

        for (double t = 0; t <= length; t += step)
        {
            var x = line.Start.Item1 + t * dir.X + depth * toInside.Item1;
            var y = line.Start.Item2 + t * dir.Y + depth * toInside.Item2;
            var inImage = x >= 0.5 && y >= 0.5 && x <= width - 1.5 && y <= height - 1.5;
            // Samples outside the image count as plate, so they end a run.
            var notch = inImage && Math.Abs(Bilinear(gray, width, x, y) - backgroundLevel) <
                Math.Abs(Bilinear(gray, width, x, y) - plateLevel);
            if (notch)
            {
                runStart ??= t;
                runEnd = t;
            }
            else
            {
                Close(touchesEnd: false);
            }
        }

        Close(touchesEnd: true);
        return notches;
    }

    /// <summary>
    /// Borda ao longo de um perfil que parte de `origin` na direção `dir`. O maior degrau entre
    /// a media das `window` amostras atras e a das `window` a frente escolhe a janela; o ponto
    /// da borda sai do cruzamento do nivel medio entre as duas.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification =
        "laço por pixel: contar cada pixel na cobertura deixava a suíte ~8x mais lenta")]
    static double? FindEdge(
        byte[] gray, int width, int height, (double X, double Y) origin,
        (double X, double Y) dir, double start, int window, double contrast)
    {
        var profile = new List<double>();
        for (int k = 0; ; k++)
        {
            var x = origin.Item1 + k * dir.X;
            var y = origin.Item2 + k * dir.Y;
            // The 0.5 to size-1.5 bounds keep all four neighbours that Bilinear reads inside the
            // image.
            if (x < 0.5 || y < 0.5 || x > width - 1.5 || y > height - 1.5)
            {
                break;
            }

            profile.Add(Bilinear(gray, width, x, y));
        }

        // The index starts at least `window` in, so the mean behind has full support. It also
        // skips the inner 30% of the half-span, where grid marks lie.
        int startIndex = Math.Max(window, (int)start);
        int last = profile.Count - window - 1;
        if (last <= startIndex)
        {
            return null;
        }

        var prefix = new double[profile.Count + 1];
        for (int i = 0; i < profile.Count; i++)
        {
            prefix[i + 1] = prefix[i] + profile[i];
        }

        double Mean(int from, int to) => (prefix[to] - prefix[from]) / (to - from);

        double sign = Math.Sign(contrast);
        int best = -1;
        // A step must beat half the plate-to-background contrast, or the profile gives no edge.
        double bestStep = 0.5 * Math.Abs(contrast);
        for (int k = startIndex; k <= last; k++)
        {
            // With the sign of the contrast, a positive step means plate level behind and
            // background level ahead. An edge of the wrong polarity never wins.
            double step = sign * (Mean(k - window, k) - Mean(k, k + window));
            if (step > bestStep)
            {
                bestStep = step;
                best = k;
            }
        }

        if (best < 0)
        {
            return null;
        }

        // O detector escolhe a janela; o cruzamento do nivel medio, onde esta o ponto.
        var mark = (Mean(best - window, best) + Mean(best, best + window)) / 2;
        var radius = Math.Max(2, window / 2);
        double? onMark = null;
        for (int i = Math.Max(1, best - radius);
             i <= Math.Min(profile.Count - 1, best + radius); i++)
        {
            var previous = profile[i - 1] - mark;
            var following = profile[i] - mark;
            if (previous == 0 || Math.Sign(previous) == Math.Sign(following))
            {
                continue;
            }

            var crossing = i - 1 + previous / (previous - following);
            if (onMark is null || Math.Abs(crossing - best) < Math.Abs(onMark.Value - best))
            {
                onMark = crossing;
            }
        }

        return onMark ?? best;
    }

    /// <summary>Reta total (TLS), descartando pontos a mais de 4,4478 medianas dos residuos
    /// (nunca menos de 1 px) e refazendo ate 5 vezes.</summary>
    static Line? FitLine(List<(double X, double Y)> points, int minPoints)
    {
        var work = points;
        for (int iteration = 0; iteration < 5; iteration++)
        {
            if (work.Count < Math.Max(3, minPoints))
            {
                return null;
            }

            var (cx, cy, dx, dy) = Tls(work);
            var residuals = work.Select(p =>
                Math.Abs(-(p.X - cx) * dy + (p.Y - cy) * dx)).ToList();
            // Corte pela mediana dos residuos, nunca abaixo de 1 px.
            var limit = Math.Max(1, 4.4478 * Median(residuals));
            var kept = work.Where((_, i) => residuals[i] <= limit).ToList();
            // The fit stops once a pass removes nothing, or after the fifth pass. The ends are the
            // projections of the outermost kept points.
            if (kept.Count == work.Count || iteration == 4)
            {
                var rms = Math.Sqrt(residuals.Where(r => r <= limit).Select(r => r * r)
                    .DefaultIfEmpty(0).Average());
                var t = kept.Select(p => (p.X - cx) * dx + (p.Y - cy) * dy).ToList();
                return new Line(
                    Start: (cx + t.Min() * dx, cy + t.Min() * dy),
                    End: (cx + t.Max() * dx, cy + t.Max() * dy),
                    Dir: (dx, dy),
                    Inliers: kept.Count,
                    RmsPx: rms);
            }

            work = kept;
        }

        return null;
    }

    /// <summary>Centróide e direção principal da nuvem de pontos.</summary>
    static (double Cx, double Cy, double Dx, double Dy) Tls(List<(double X, double Y)> points)
    {
        var cx = points.Average(p => p.X);
        var cy = points.Average(p => p.Y);
        double sxx = 0, syy = 0, sxy = 0;
        foreach (var (x, y) in points)
        {
            sxx += (x - cx) * (x - cx);
            syy += (y - cy) * (y - cy);
            sxy += (x - cx) * (y - cy);
        }

        // The half-angle of the covariance gives the principal axis. Its sign is arbitrary, so
        // callers compare directions with absolute values.
        var angle = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
        return (cx, cy, Math.Cos(angle), Math.Sin(angle));
    }

    /// <summary>Erro em (-45°, 45°].</summary>
    static double WrapQuarter(double radians)
    {
        const double quarter = Math.PI / 2;
        // Math.Round rounds halves to even, and the check below moves exactly -45° to +45°.
        // Example: 50° becomes -40°.
        var wrapped = radians - quarter * Math.Round(radians / quarter);
        return wrapped <= -quarter / 2 ? wrapped + quarter : wrapped;
    }

    static (double X, double Y) Neg((double X, double Y) v) => (-v.X, -v.Y);

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification =
        "laço por pixel: contar cada pixel na cobertura deixava a suíte ~8x mais lenta")]
    static double Bilinear(byte[] gray, int width, double x, double y)
    {
        // Pixel centres sit at integer + 0.5, so x = 10.5 returns pixel 10 unchanged.
        x -= 0.5;
        y -= 0.5;
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        var fx = x - x0;
        var fy = y - y0;
        int i = y0 * width + x0;
        return (gray[i] * (1 - fx) + gray[i + 1] * fx) * (1 - fy) +
               (gray[i + width] * (1 - fx) + gray[i + width + 1] * fx) * fy;
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification =
        "laço por pixel: contar cada pixel na cobertura deixava a suíte ~8x mais lenta")]
    static IEnumerable<double> SampleDisk(
        byte[] gray, int width, int height, (double X, double Y) center, double radius)
    {
        // Passo de radius/40: para a mediana nao e preciso ler todos os pixels do disco.
        var step = Math.Max(1, (int)(radius / 40));
        for (int y = (int)(center.Y - radius); y <= center.Y + radius; y += step)
        {
            for (int x = (int)(center.X - radius); x <= center.X + radius; x += step)
            {
                if (x >= 0 && y >= 0 && x < width && y < height &&
                    (x - center.X) * (x - center.X) + (y - center.Y) * (y - center.Y) <= radius * radius)
                {
                    yield return gray[y * width + x];
                }
            }
        }
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification =
        "laço por pixel: contar cada pixel na cobertura deixava a suíte ~8x mais lenta")]
    static IEnumerable<double> SampleBorder(byte[] gray, int width, int height)
    {
        // Faixa de 2% da menor dimensão junto às bordas da imagem.
        var band = Math.Max(2, Math.Min(width, height) / 50);
        var step = Math.Max(1, Math.Min(width, height) / 400);
        for (int y = 0; y < height; y += step)
        {
            for (int x = 0; x < width; x += step)
            {
                if (x < band || y < band || x >= width - band || y >= height - band)
                {
                    yield return gray[y * width + x];
                }
            }
        }
    }

    static double Median(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        // For an even count this takes the upper middle value. An empty input gives NaN.
        return sorted.Count == 0 ? double.NaN : sorted[sorted.Count / 2];
    }

    /// <summary>Determinante de 3x3 por expansão na primeira linha.</summary>
    internal static double Determinant3(double[,] a) =>
        a[0, 0] * (a[1, 1] * a[2, 2] - a[1, 2] * a[2, 1]) -
        a[0, 1] * (a[1, 0] * a[2, 2] - a[1, 2] * a[2, 0]) +
        a[0, 2] * (a[1, 0] * a[2, 1] - a[1, 1] * a[2, 0]);

    internal readonly record struct Frame(
        (double X, double Y) Center, double AngleRad, double HalfA, double HalfB, double PitchPx);

    internal readonly record struct Line(
        (double X, double Y) Start, (double X, double Y) End, (double X, double Y) Dir,
        int Inliers, double RmsPx);
}
