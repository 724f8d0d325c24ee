using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// Gabarito (grid) de calibração do campo do galvo: uma malha de colunas × linhas anéis em traço
/// contínuo, com as duas diagonais aparadas em volta dos anéis, pares de retas de caliper e
/// toquinhos de orientação.
/// </summary>
/// <remarks>
/// Espaço de projeto: o centro da matriz fica em (0, 0); as marcas ocupam −SpanXMm/2 … +SpanXMm/2
/// em X e −SpanYMm/2 … +SpanYMm/2 em Y.
/// Desenho: anéis de raio MarkRadiusMm, a cada PitchMm; as diagonais são cortadas pela folga
/// DiagonalGapMm (raio do anel + folga) em volta de cada anel.
/// </remarks>
public sealed record CalibrationPattern(
    int Size = CalibrationPattern.DefaultSize,
    double PitchMm = CalibrationPattern.DefaultPitchMm,
    double MarkRadiusMm = CalibrationPattern.DefaultMarkRadiusMm,
    double DiagonalGapMm = 1.0,
    int? RowCount = null)
{
    public const int DefaultSize = 25;
    public const double DefaultPitchMm = 7.5;
    public const double DefaultMarkRadiusMm = 1.0;
    public const double DefaultPowerPercent = 50;
    public const double DefaultSpeedMmPerSecond = 50;
    /// <summary>Resolução dos polígonos que aproximam cada anel.</summary>
    private const int CircleSegments = 48;
    /// <summary>Margem do desenho em relação ao grid no SVG do gabarito.</summary>
    public const double SvgMarginMm = 10;
    /// <summary>Distância máxima entre as duas retas de um par de caliper.</summary>
    public const double MaxCaliperSpanMm = 145;
    /// <summary>Distância mínima entre as duas retas de um par de caliper; abaixo dela não há caliper.</summary>
    public const double MinCaliperSpanMm = 60;

    // ---------- Geometria ----------

    /// <summary>
    /// Dimensões REAIS do projeto — a matriz é colunas (X) × linhas (Y); a única exigência é de
    /// no mínimo 3 × 3.
    /// </summary>
    public int Columns => Size;
    /// <summary>Linhas da matriz (Y); valor pedido por <see cref="RowCount"/>, ou igual às colunas.</summary>
    public int Rows => RowCount ?? Size;
    /// <summary>Verdadeiro quando colunas e linhas batem — o caso do gabarito clássico (Size × Size).</summary>
    public bool IsSquare => Rows == Columns;
    /// <summary>Legenda da matriz no painel.</summary>
    public string Label => $"{Columns}×{Rows}";

    /// <summary>Tamanho coberto em X: marca a marca, o primeiro ao último anel.</summary>
    public double SpanXMm => (Columns - 1) * PitchMm;

    /// <summary>Tamanho coberto em Y: marca a marca, o primeiro ao último anel.</summary>
    public double SpanYMm => (Rows - 1) * PitchMm;

    /// <summary>Legado (grid quadrado): tamanho coberto em X — ver <see cref="SpanXMm"/>.</summary>
    public double SpanMm => SpanXMm;

    /// <summary>
    /// Posição em X dos toquinhos de orientação: meio passo quando o número de colunas é ímpar,
    /// um passo inteiro quando é par.
    /// </summary>
    public double OrientationOffsetMm => OffsetFor(Columns);
    /// <summary>Posição em Y dos toquinhos de orientação, pela mesma regra aplicada às linhas.</summary>
    public double OrientationOffsetYMm => OffsetFor(Rows);

    /// <summary>
    /// With an odd count, 0 is a ring and PitchMm/2 is a street. With an even count, rings sit at
    /// ±PitchMm/2 and PitchMm is halfway between two of them. Either way the tick lands between
    /// rings.
    /// </summary>
    private double OffsetFor(int count) => count % 2 == 1 ? PitchMm / 2.0 : PitchMm;

    /// <summary>
    /// Comprimento dos toquinhos de orientação: no máximo 3 mm e, quando há espaço, limitado
    /// pela folga entre os anéis.
    /// </summary>
    public double OrientationTickMm
    {
        get
        {
            double markEdgeGap = PitchMm - 2.0 * MarkRadiusMm;
            // With the defaults (pitch 7.5, radius 1): markEdgeGap is 5.5, maxByPitch = min(3,
            // max(1.1, 1.375)) = 1.375, maxByMargin is 2.5, so the tick is 1.375 mm.
            double maxByPitch = Math.Min(3.0, Math.Max(1.1 * MarkRadiusMm, markEdgeGap / 4.0));
            double maxByMargin = PitchMm / 2.0 - MarkRadiusMm - 0.25;
            return maxByMargin > 0 ? Math.Min(maxByPitch, maxByMargin) : maxByPitch;
        }
    }

    /// <summary>
    /// Centro da marca (row, col) em coordenadas de projeto com o centro da matriz em (0, 0)
    /// (+X à direita = última coluna; +Y para cima = linha 0).
    /// </summary>
    public (double XMm, double YMm) MarkPosition(int row, int col)
        => ((col - (Columns - 1) / 2.0) * PitchMm, ((Rows - 1) / 2.0 - row) * PitchMm);

    /// <summary>
    /// Marcas da malha como (row, col, x, y), linha por linha e, em cada linha, coluna por coluna.
    /// </summary>
    public IEnumerable<(int row, int col, double x, double y)> Marks()
    {
        for (int row = 0; row < Rows; row++)
            for (int col = 0; col < Columns; col++)
            {
                var (x, y) = MarkPosition(row, col);
                yield return (row, col, x, y);
            }
    }

    /// <summary>Lança <see cref="ArgumentException"/> com o motivo quando o gabarito é inválido.</summary>
    public void Validate()
    {
        // Anything smaller would leave the diagonals and streets undefined: CaliperFor needs at
        // least one street per axis.
        if (Columns < 3 || Rows < 3)
            throw new ArgumentException("O grid precisa de pelo menos 3×3 marcas.");
        if (PitchMm <= 0 || MarkRadiusMm <= 0 || DiagonalGapMm < 0)
            throw new ArgumentException("Passo, raio e folga do gabarito precisam ser positivos.");
        // Diagonal neighbours sit PitchMm·√2 apart, and each gets a trim circle of radius
        // MarkRadiusMm + DiagonalGapMm. If the two radii together reach that distance, no piece of
        // diagonal is left between rings. With the defaults, 4 < 10.61.
        if (2.0 * (MarkRadiusMm + DiagonalGapMm) >= PitchMm * Math.Sqrt(2))
            throw new ArgumentException("Marcas grandes demais para o passo do grid.");
    }

    /// <summary>
    /// Traços do gabarito: os anéis, as retas de caliper, as duas diagonais do grid aparadas em
    /// volta dos anéis e das retas de caliper, e os toquinhos de orientação (uma seta em X e duas
    /// retas paralelas em Y).
    /// </summary>
    public IReadOnlyList<IReadOnlyList<(double x, double y)>> BuildStrokes()
    {
        Validate();
        var strokes = new List<IReadOnlyList<(double x, double y)>>();
        foreach (var (_, _, x, y) in Marks())
        {
            var ring = new List<(double x, double y)>(CircleSegments + 1);
            // The loop runs to CircleSegments inclusive, so the last point repeats the first and
            // each ring is closed: 49 points.
            for (int k = 0; k <= CircleSegments; k++)
            {
                double a = 2.0 * Math.PI * k / CircleSegments;
                ring.Add((x + MarkRadiusMm * Math.Cos(a), y + MarkRadiusMm * Math.Sin(a)));
            }
            strokes.Add(ring);
        }
        double offsetX = OrientationOffsetMm, offsetY = OrientationOffsetYMm;
        double toothLength = OrientationTickMm;
        // Caliper lines are both drawn and used as obstacles when trimming the diagonals.
        var obstacles = new[] { CaliperX, CaliperY }
            .Where(t => t is not null)
            .SelectMany(t => t!.Lines())
            .ToList();
        foreach (var (from, to) in obstacles)
            strokes.Add(new[] { from, to });
        double trim = MarkRadiusMm + DiagonalGapMm;
        var obstaclePoints = Marks().Select(m => (m.x, m.y, trim)).ToList();
        foreach (var (p, q) in obstacles)
        {
            // Each caliper line is sampled every 0.5 mm or less, and every sample gets a circle of
            // radius DiagonalGapMm + 0.5. Neighbouring circles overlap, so a diagonal crossing the
            // line is cut in one piece. An 11.25 mm line gives 23 steps and 24 circles.
            int steps = (int)Math.Ceiling(Distance(p, q) / 0.5);
            for (int i = 0; i <= steps; i++)
                obstaclePoints.Add((p.x + (q.x - p.x) * i / steps,
                    p.y + (q.y - p.y) * i / steps, DiagonalGapMm + 0.5));
        }
        // Only non-square grids get clearings around the X tick, the Y ticks and a circle around
        // the centre. Square grids trim the diagonals only at rings and caliper lines.
        if (!IsSquare)
        {
            obstaclePoints.Add((offsetX, 0.0, 1.2 * toothLength + DiagonalGapMm));
            obstaclePoints.Add((0.0, offsetY, 1.2 * toothLength + DiagonalGapMm));
            obstaclePoints.Add((0.0, 0.0, Math.Max(offsetX, offsetY) + 0.6 * PitchMm));
        }
        strokes.AddRange(TrimmedLine(MarkPosition(0, 0), MarkPosition(Rows - 1, Columns - 1), obstaclePoints));
        strokes.AddRange(TrimmedLine(MarkPosition(0, Columns - 1), MarkPosition(Rows - 1, 0), obstaclePoints));
        // Toquinhos de orientação: seta apontando para +X e par de retas verticais em torno de Y.
        strokes.Add(new[] { (offsetX - toothLength, toothLength / 2.0), (offsetX + toothLength, 0.0), (offsetX - toothLength, -toothLength / 2.0) });
        strokes.Add(new[] { (-toothLength / 2.0, offsetY - toothLength), (-toothLength / 2.0, offsetY + toothLength) });
        strokes.Add(new[] { (toothLength / 2.0, offsetY - toothLength), (toothLength / 2.0, offsetY + toothLength) });
        return strokes;
    }

    private static double Distance((double x, double y) a, (double x, double y) b)
        => Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));

    /// <summary>
    /// Parcelas do segmento p→q não cobertas por nenhum obstáculo (círculo de centro (x, y) e
    /// raio r); trechos menores que 0,1 mm são descartados.
    /// </summary>
    private static IEnumerable<IReadOnlyList<(double x, double y)>> TrimmedLine(
        (double x, double y) p, (double x, double y) q,
        IEnumerable<(double x, double y, double r)> obstacles)
    {
        // p and q are opposite grid corners. Validate requires at least 3×3, so they differ and
        // len > 0.
        double dx = q.x - p.x, dy = q.y - p.y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        double ux = dx / len, uy = dy / len;
        var blocked = new List<(double from, double to)>();
        foreach (var (ox, oy, r) in obstacles)
        {
            // This is the distance from the obstacle centre to the line, taken as a cross product
            // with the unit direction. A circle that only touches or misses the line is skipped.
            double perp = Math.Abs((ox - p.x) * uy - (oy - p.y) * ux);
            if (perp >= r) continue;
            double along = (ox - p.x) * ux + (oy - p.y) * uy;
            // This is half the chord the circle cuts from the line. The blocked interval may start
            // below 0 or end past len.
            double half = Math.Sqrt(r * r - perp * perp);
            blocked.Add((along - half, along + half));
        }
        double start = 0;
        // Intervals are taken in order of their start, and start only moves forward, so
        // overlapping trims merge. The gap before an interval is drawn only when it is at least
        // 0.1 mm long.
        foreach (var (from, to) in blocked.OrderBy(b => b.from))
        {
            if (from - start >= 0.1)
                yield return new[] { (p.x + ux * start, p.y + uy * start), (p.x + ux * from, p.y + uy * from) };
            start = Math.Max(start, to);
        }
        if (len - start >= 0.1)
            yield return new[] { (p.x + ux * start, p.y + uy * start), (p.x + ux * len, p.y + uy * len) };
    }

    /// <summary>
    /// Par de retas de caliper ao longo de um eixo: cada reta fica no meio entre dois anéis, na
    /// maior distância simétrica que não passa de <see cref="MaxCaliperSpanMm"/>; no outro eixo o
    /// par fica na rua entre anéis mais próxima do centro. Nulo quando o espaço entre os anéis é
    /// pequeno demais ou o par fica abaixo de <see cref="MinCaliperSpanMm"/>.
    /// </summary>
    private CaliperTarget? CaliperFor(bool alongX)
    {
        // Posições das ruas entre anéis consecutivos, em mm, simétricas em torno de 0.
        IEnumerable<double> Streets(int n) => Enumerable.Range(0, n - 1).Select(k => (k + 0.5 - (n - 1) / 2.0) * PitchMm);
        // If fewer than 0.5 mm are left between a ring edge and the middle of the street, a
        // caliper line would touch the rings.
        if (PitchMm / 2.0 - MarkRadiusMm < 0.5) return null;
        // This takes the outermost positive street whose mirrored pair still fits within
        // MaxCaliperSpanMm, with 1e-9 allowed for rounding. With 25 columns at 7.5 mm it is 71.25,
        // a 142.5 mm span; 78.75 would give 157.5. When no street qualifies, 0 falls through to
        // the minimum-span check.
        double d = Streets(alongX ? Columns : Rows)
            .Where(m => m > 0 && 2.0 * m <= MaxCaliperSpanMm + 1e-9).DefaultIfEmpty(0.0).Max();
        if (2.0 * d < MinCaliperSpanMm) return null;
        // This takes the street closest to 0. Rounding lets ±PitchMm/2 tie, and the tie goes to
        // the positive one. With n ≥ 3 there is always at least one street.
        double c = Streets(alongX ? Rows : Columns)
            .OrderBy(v => Math.Round(Math.Abs(v), 6)).ThenByDescending(v => v).First();
        return new CaliperTarget(alongX, d, c, 1.5 * PitchMm);
    }

    public CaliperTarget? CaliperX => CaliperFor(alongX: true);
    public CaliperTarget? CaliperY => CaliperFor(alongX: false);

    /// <summary>
    /// GCODE do gabarito: os mesmos traços do SVG, opcionalmente deslocados por
    /// (shiftXMm, shiftYMm), com um comentário que descreve a matriz.
    /// </summary>
    public string BuildGcode(double powerPercent, double speedMmPerSecond, double areaMm,
        double shiftXMm = 0.0, double shiftYMm = 0.0)
    {
        // Invariant culture keeps '.' as the decimal separator whatever the machine locale.
        var inv = CultureInfo.InvariantCulture;
        var strokes = BuildStrokes();
        // Desloca todos os traços juntos pelos shifts.
        if (shiftXMm != 0.0 || shiftYMm != 0.0)
            strokes = strokes.Select(s => (IReadOnlyList<(double x, double y)>)s
                .Select(p => (p.x + shiftXMm, p.y + shiftYMm)).ToList()).ToList();
        var comment = $"Gabarito de calibracao {Columns}x{Rows}, passo {PitchMm.ToString("0.###", inv)} mm";
        if (shiftXMm != 0.0 || shiftYMm != 0.0)
            comment += ", centro em X" + shiftXMm.ToString("0.###", inv)
                + " Y" + shiftYMm.ToString("0.###", inv);
        return DueGcodeWriter.Write(strokes, powerPercent, speedMmPerSecond, areaMm, comment);
    }

    /// <summary>
    /// SVG do gabarito para o Inkscape: um caminho por traço, em milímetros, com o centro do grid
    /// no centro da página e uma margem de <see cref="SvgMarginMm"/>; potência e velocidade vão
    /// como atributos da camada.
    /// </summary>
    public string BuildSvg(double powerPercent, double speedMmPerSecond)
    {
        var inv = CultureInfo.InvariantCulture;
        string N(double v) => Math.Round(v, 4).ToString("0.####", inv);
        var strokes = BuildStrokes();
        // With the defaults, a 180 mm span plus two 10 mm margins gives a 200 mm square page.
        double w = SpanXMm + 2 * SvgMarginMm, h = SpanYMm + 2 * SvgMarginMm;
        double cx = w / 2.0, cy = h / 2.0;
        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        sb.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:inkscape=\"http://www.inkscape.org/namespaces/inkscape\" " +
            $"width=\"{N(w)}mm\" height=\"{N(h)}mm\" viewBox=\"0 0 {N(w)} {N(h)}\">\n");
        sb.Append($"<!-- Gabarito de calibracao {Columns}x{Rows}, passo {N(PitchMm)} mm -->\n");
        sb.Append("<g inkscape:groupmode=\"layer\" inkscape:label=\"Calibracao\" id=\"layerCalibracao\" " +
            $"inkscape:power=\"{N(powerPercent)}\" inkscape:feed=\"{N(speedMmPerSecond)}\" inkscape:engrave=\"0\">\n");
        foreach (var s in strokes)
        {
            sb.Append("<path fill=\"none\" stroke=\"#000000\" stroke-width=\"0.1\" d=\"");
            for (int k = 0; k < s.Count; k++)
            {
                var (x, y) = s[k];   // Y para cima no projeto, para baixo no desenho
                sb.Append(k == 0 ? "M" : " L").Append(N(cx + x)).Append(',').Append(N(cy - y));
            }
            sb.Append("\"/>\n");
        }
        sb.Append("</g>\n</svg>\n");
        return sb.ToString();
    }
}

/// <summary>
/// Par de retas paralelas de caliper do gabarito, em −HalfSpanMm e +HalfSpanMm ao longo de um eixo.
/// </summary>
/// <param name="AlongX">
/// Verdadeiro quando o par está espaçado ao longo de X (retas verticais); falso para o par
/// espaçado ao longo de Y (retas horizontais).
/// </param>
/// <param name="HalfSpanMm">Distância de cada reta ao centro (0) no eixo do par.</param>
/// <param name="CenterMm">Posição do centro das retas no outro eixo.</param>
/// <param name="LengthMm">Comprimento de cada reta.</param>
public sealed record CaliperTarget(bool AlongX, double HalfSpanMm, double CenterMm, double LengthMm)
{
    /// <summary>Distância entre as duas retas do par.</summary>
    public double SpanMm => 2.0 * HalfSpanMm;

    /// <summary>As duas retas do par, cada uma como (início, fim).</summary>
    public IEnumerable<((double x, double y) from, (double x, double y) to)> Lines()
    {
        // The order is the negative line first, then the positive one.
        foreach (var s in new[] { -HalfSpanMm, HalfSpanMm })
            yield return AlongX
                ? ((s, CenterMm - LengthMm / 2.0), (s, CenterMm + LengthMm / 2.0))
                : ((CenterMm - LengthMm / 2.0, s), (CenterMm + LengthMm / 2.0, s));
    }
}
