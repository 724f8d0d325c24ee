namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// Atribui os pontos vistos pela câmera ao índice da grade correspondente.
///
/// A atribuição aqui só olha as posições: ancorada nas marcas de âncora,
/// funciona mesmo quando um pedaço de banda saiu do enquadramento.
/// </summary>
public static class GridAssignment
{
    /// <summary>
    /// Maior distância (fração do pitch local) entre uma marca e o centro teórico para contar
    /// como ocupação. Acima disso a marca é tratada como erro visual e nada é atribuído a ela.
    /// </summary>
    public const double MaxCellDistance = 0.35;

    public sealed record MarkedPoint(int Id, int Row, int Col, double X, double Y, bool IsAnchor);

    /// <param name="Conflicts">Ids que ficaram no mesmo índice de grade.</param>
    /// <param name="Outside">Ids que caíram longe demais de qualquer célula (visão parcial na borda).</param>
    public sealed record Result(
        IReadOnlyDictionary<int, (int Row, int Col)> CellOf,
        IReadOnlyList<int> Conflicts,
        IReadOnlyList<int> Outside,
        Func<int, int, (double X, double Y)> Predict)
    {
        /// <summary>
        /// A result is valid only when every mark has exactly one cell of its own.
        /// </summary>
        public bool IsValid => Conflicts.Count == 0 && Outside.Count == 0;
    }

    public static Result Assign(CalibrationPattern pattern, IReadOnlyList<MarkedPoint> points)
    {
        int rows = pattern.Rows;
        int cols = pattern.Columns;

        // Etapa 1: ancora no que o próprio scanner confirmou como âncora, e encaixa.
        var anchors = points.Where(p => p.IsAnchor).ToList();
        // With fewer than 4 confirmed anchors, all marks are used for the fit, non-anchors
        // included.
        if (anchors.Count < 4)
        {
            // Sem âncora visível (enquadramento baixo, p.ex.), encaixa com tudo o que temos.
            anchors = points.ToList();
        }
        // At least 4 marks are always needed for the fit.
        if (anchors.Count < 4)
            throw new ArgumentException("São necessárias ao menos 4 marcas para encaixar o grid.");
        var model = Fit(anchors, cols, rows)
            ?? throw new ArgumentException("Não foi possível encaixar o grid nas marcas.");

        // Reencaixa só com as âncoras próximas do previsto (descarta outliers
        // que tivessem entrado como âncora).
        var refined = anchors.Where(p => GridModel.Distance(model.Predict(p.Col, p.Row), (p.X, p.Y))
            < 0.25 * model.LocalPitch(Math.Min(p.Col, cols - 2), Math.Min(p.Row, rows - 2)))
            .ToList();
        // The model is refitted only if some anchors lay beyond a quarter of the local pitch and
        // at least 4 remain. If the refit fails, the first model is kept.
        if (refined.Count >= 4 && refined.Count < anchors.Count)
        {
            var m2 = Fit(refined, cols, rows);
            if (m2 is not null) model = m2;
        }

        // Pitch por índice de grade, para limiar de ocupação.
        var pitch = new double[rows, cols];
        // Indices are clamped to cols-2 and rows-2, so the last column and row reuse the pitch of
        // the cell before them.
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
                pitch[r, c] = model.LocalPitch(Math.Min(c, cols - 2), Math.Min(r, rows - 2));

        // Etapa 2+3: atribui a posição teórica mais próxima por marca; marcas que caem na
        // mesma célula são reportadas como conflito.
        var first = AssignTo(points, LocallyCorrected(model, anchors.Select(a => (a.Row, a.Col, a.X, a.Y)), rows, cols), pitch);

        // Re-ancora no mapa recém atribuído e reatribui. Com a âncora antiga, uma diferença
        // de escala entre as duas regiões da grade empurrava os pontos das bordas de fora do
        // índice válido, e a borda inteira sumia do resultado.
        for (int pass = 0; pass < Math.Max(rows, cols) && first.Outside.Count > 0; pass++)
        {
            // The copy is needed because the lambdas below would otherwise see first after it is
            // reassigned.
            var snapshot = first;
            var known = points
                .Where(p => snapshot.CellOf.ContainsKey(p.Id))
                .Select(p => (Row: snapshot.CellOf[p.Id].Row, Col: snapshot.CellOf[p.Id].Col, p.X, p.Y));
            var locals = LocallyCorrected(model, known, rows, cols);
            var again = AssignTo(points, locals, pitch);
            // The loop stops as soon as a pass does not reduce Outside. So each kept pass strictly
            // shrinks it, and there are at most max(rows, cols) passes.
            if (again.Outside.Count >= first.Outside.Count) break;
            first = again;
        }

        return Build(first, model);
    }

    private static Result Build(
        (Dictionary<int, (int Row, int Col)> CellOf, List<int> Outside, Dictionary<(int Row, int Col), List<int>> Occupants) first,
        GridModel model)
    {
        // Every id sharing a cell is reported, the first occupant included. These ids also stay in
        // CellOf.
        var conflicts = first.Occupants.Values.Where(l => l.Count > 1).SelectMany(l => l).ToList();
        // Result.Predict takes (row, col), but the model takes (col, row).
        return new Result(first.CellOf, conflicts, first.Outside, (row, col) => model.Predict(col, row));
    }

    /// <summary>
    /// Posição teórica de cada célula = grade + mediana dos desvios medidos nas células
    /// vizinhas (janela de raio 1, ou 2 se a primeira estiver vazia).
    /// </summary>
    private static (double X, double Y)[,] LocallyCorrected(
        GridModel model, IEnumerable<(int Row, int Col, double X, double Y)> known, int rows, int cols)
    {
        // A null bias marks a cell with no assigned mark.
        var bias = new (double Dx, double Dy)?[rows, cols];
        foreach (var (row, col, x, y) in known)
        {
            var pred = model.Predict(col, row);
            bias[row, col] = (x - pred.X, y - pred.Y);
        }

        var local = new (double X, double Y)[rows, cols];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                var dxs = new List<double>();
                var dys = new List<double>();
                for (int radius = 1; radius <= 2; radius++)
                {
                    // Radius 2 is searched only when radius 1 found no measured neighbour.
                    if (radius == 2 && dxs.Count >= 1) break;
                    dxs.Clear(); dys.Clear();
                    for (int rr = Math.Max(0, r - radius); rr <= Math.Min(rows - 1, r + radius); rr++)
                        for (int cc = Math.Max(0, c - radius); cc <= Math.Min(cols - 1, c + radius); cc++)
                        {
                            // The cell's own deviation is left out, so one bad mark cannot pull
                            // its own prediction.
                            if (rr == r && cc == c) continue;
                            if (bias[rr, cc] is { } b) { dxs.Add(b.Dx); dys.Add(b.Dy); }
                        }
                }
                var pred = model.Predict(c, r);
                // A cell with no measured neighbour within radius 2 falls back to the plain model.
                local[r, c] = dxs.Count < 1
                    ? pred
                    : (pred.X + Median(dxs), pred.Y + Median(dys));
            }
        return local;
    }

    private static double Median(List<double> values)
    {
        // Sorts the list in place. Callers pass only non-empty lists. For example, {9,1,5,3} gives
        // 4.
        values.Sort();
        int n = values.Count / 2;
        return values.Count % 2 == 1 ? values[n] : (values[n - 1] + values[n]) / 2;
    }

    private static (Dictionary<int, (int Row, int Col)> CellOf, List<int> Outside, Dictionary<(int Row, int Col), List<int>> Occupants)
        AssignTo(IReadOnlyList<MarkedPoint> points, (double X, double Y)[,] predicted, double[,] pitch)
    {
        var cellOf = new Dictionary<int, (int Row, int Col)>();
        var outside = new List<int>();
        var occupants = new Dictionary<(int Row, int Col), List<int>>();
        foreach (var p in points)
        {
            // Each mark takes its nearest predicted cell independently of the others. On equal
            // distances, the first cell in row-major order wins.
            int bestR = 0, bestC = 0;
            double bestDist = double.MaxValue;
            for (int r = 0; r < predicted.GetLength(0); r++)
                for (int c = 0; c < predicted.GetLength(1); c++)
                {
                    double d = GridModel.Distance(predicted[r, c], (p.X, p.Y));
                    if (d < bestDist) { bestDist = d; bestR = r; bestC = c; }
                }

            // The threshold uses that cell's pitch. With a pitch of 10, a mark more than 3.5 away
            // goes to Outside.
            if (bestDist > MaxCellDistance * pitch[bestR, bestC])
            {
                outside.Add(p.Id);
                continue;
            }
            cellOf[p.Id] = (bestR, bestC);
            if (!occupants.TryGetValue((bestR, bestC), out var list))
                occupants[(bestR, bestC)] = list = [];
            list.Add(p.Id);
        }
        return (cellOf, outside, occupants);
    }

    private static GridModel? Fit(IReadOnlyList<MarkedPoint> points, int cols, int rows)
        => GridModel.Fit(points.Select(p => (((double)p.Col, (double)p.Row), (p.X, p.Y))).ToList(), cols, rows);
}
