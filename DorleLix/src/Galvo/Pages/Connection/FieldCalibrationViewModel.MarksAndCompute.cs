/*
 * Turns the marks placed on a scanned template into a galvo correction table and a plate-alignment
 * summary. Usable marks are matched to grid cells by GridAssignment. RecalculatePlateAsync feeds
 * the matched nominal/pixel pairs to PlateAlignment for the plate panel. ComputeAsync converts the
 * marks to millimetres, screens outliers, optionally fits the production plate and solves a new
 * table against the stored base .cor. Edits made through EditSelected and ResetAllMarks end in
 * MarksChanged, which marks the plate panel stale and throws away any earlier result. Throughout,
 * a mark index i is a position in the filtered usable-mark list, not in Marks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DorleLix.Modules.Galvo.Calibration;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.ViewModels;

namespace DorleLix.Modules.Galvo.Pages.Connection;

public sealed partial class FieldCalibrationViewModel
{
    private async Task RecalculatePlateAsync()
    {
        // The scan fields are copied into locals first, so the background estimate and the note
        // after the await all use one consistent scan even if the fields are replaced meanwhile.
        byte[]? gray = _scanGray; var pattern = _scanPattern; var detection = _detection;
        if (gray is null || pattern is null || detection is null) return;

        // Unusable marks are dropped before numbering, so every index in Conflicts, Outside and
        // CellOf refers to this list. The last MarkedPoint argument is true only for a detected
        // mark that was not moved by hand.
        var usableMarks = Marks.Where(m => m.IsUsable).ToList();
        var markedPoints = usableMarks
            .Select((m, i) => new GridAssignment.MarkedPoint(i, m.Row, m.Col, m.X, m.Y, m.IsFound && !m.IsAdjusted))
            .ToList();
        var assignment = GridAssignment.Assign(pattern, markedPoints);
        // Unlike ComputeAsync, conflicting or out-of-ring marks do not block the plate estimate
        // here. They are only left out and counted in the note.
        var rejected = assignment.Conflicts.Concat(assignment.Outside).ToHashSet();
        // Each pair is the nominal position of the cell GridAssignment chose (not the mark's own
        // Row/Col) and the mark's measured pixel position.
        var pairs = usableMarks
            .Select((m, i) => (m, i))
            .Where(x => !rejected.Contains(x.i) && assignment.CellOf.ContainsKey(x.i))
            .Select(x =>
            {
                var (row, col) = assignment.CellOf[x.i];
                return (pattern.MarkPosition(row, col), (x.m.X, x.m.Y));
            })
            .ToList();

        PlateAlignmentResult? plate;
        string plateNote;
        // The busy flag is cleared in finally, so a throwing Estimate cannot leave the panel stuck
        // busy.
        IsPlateBusy = true;
        try
        {
            int w = _scanGrayWidth, h = _scanGrayHeight;
            plate = await Task.Run(() => PlateAlignment.Estimate(gray, w, h, pairs, detection.Mirrored));
            // The note compares matched marks with the full grid. For example, a 7×5 pattern with
            // 31 pairs and 2 rejected marks gives "31 de 35" followed by the ignored-count suffix.
            plateNote = pairs.Count + " de " + (pattern.Rows * pattern.Columns)
                + (rejected.Count > 0 ? $" ({rejected.Count} fora de um anel único, ignoradas)" : "");
            ShowPlateAlignment(plate, detection, plateNote);
        }
        finally { IsPlateBusy = false; }
    }

    /// <summary>
    ///     Linhas do resumo da placa, como o painel mostra. Separado da janela para a conta ser
    ///     testável: o que se confere aqui é o sinal. +X é direita, +Y é para a frente, e medida
    ///     maior que a nominal já vem em offset positivo, sem o sinal virado na mão.
    /// </summary>
    internal static IReadOnlyList<PlateInfoRow> BuildPlateRows(
        PlateAlignmentResult? plate, double widthMm, double heightMm)
    {
        // A null result means the plate edges were not found, so this single alert row replaces
        // the whole summary.
        if (plate is null)
            return [new PlateInfoRow("Bordas da placa", "não encontradas — a placa precisa aparecer inteira no scan, com fundo em volta", Alert: true)];

        var rows = new List<PlateInfoRow>();
        double angle = plate.RotationDeg;
        // Magnitudes below 0.005° count as aligned and produce no correction row. Otherwise
        // positive means clockwise and the fix is the opposite turn: RotationDeg = -1.2 is
        // reported as 1.2° anti-clockwise, with the advice to rotate the drawing 1.2° clockwise.
        if (Math.Abs(angle) < 0.005)
            rows.Add(new PlateInfoRow("Ângulo", "0,00° (alinhado com a placa)"));
        else
        {
            rows.Add(new PlateInfoRow("Ângulo", F2(Math.Abs(angle)) + "° " + (angle > 0 ? "horário" : "anti-horário")));
            rows.Add(new PlateInfoRow("Para alinhar", "girar o desenho " + F2(Math.Abs(angle)) + "° " + (angle > 0 ? "anti-horário" : "horário")));
        }

        // Offset depends on the entered plate size. When it returns null, the only offset row is
        // an alert asking for width and height.
        var offset = plate.Offset(widthMm, heightMm);
        if (offset is null)
            rows.Add(new PlateInfoRow("Offset", "informe largura e altura da placa", Alert: true));
        else
        {
            rows.Add(new PlateInfoRow("Offset X", Axis(offset.OffsetXMm)));
            rows.Add(new PlateInfoRow("Offset Y", Axis(offset.OffsetYMm)));
            // Mover o desenho no sentido contrário ao deslocamento da placa deixa o conteúdo
            // onde estava em relação à placa.
            if (offset.OffsetXMm is not null || offset.OffsetYMm is not null)
            {
                // Move negates each offset, so a plate at X +0.8 mm asks for the drawing to move X
                // -0.8 mm. Axes without a value come back null and are filtered out of the join.
                string?[] moves = [Move("X", offset.OffsetXMm), Move("Y", offset.OffsetYMm)];
                rows.Add(new PlateInfoRow("Para centralizar", "mover o desenho " + string.Join(", ", moves.Where(t => t is not null))));
            }
            if (offset.MeasuredWidthGridMm is { } mw)
                rows.Add(new PlateInfoRow("Largura medida", F2(mw) + " mm do grid (escala X " + Signed(offset.ScaleXPercent(widthMm)!.Value) + "%)"));
            if (offset.MeasuredHeightGridMm is { } mh)
                rows.Add(new PlateInfoRow("Altura medida", F2(mh) + " mm do grid (escala Y " + Signed(offset.ScaleYPercent(heightMm)!.Value) + "%)"));
            if (offset.SizeLooksSwapped)
                rows.Add(new PlateInfoRow("Atenção", "a placa parece estar com largura e altura trocadas em relação a X/Y do grid", Alert: true));
            if (offset.Inferred)
                rows.Add(new PlateInfoRow("Atenção", "faltou uma borda: o lado oposto foi suposto pela medida informada", Alert: true));
        }

        rows.Add(new PlateInfoRow("Bordas (azul)",
            string.Join(" · ", plate.Edges.Select(e => SideName(e.Side) + " " + F2(e.RotationDeg) + "°"))));
        // Any pin side other than PlusY is shown as an alert, as is a missing identification.
        rows.Add(plate.PinSide is { } pin
            ? new PlateInfoRow("Entalhes dos pinos", "lado " + ProductionPlate.Name(pin), Alert: pin != PlateAxisSide.PlusY)
            : new PlateInfoRow("Entalhes dos pinos", "não identificados"));

        // The spread warning is checked only when edges from opposite sides exist, and only above
        // 0.2°.
        if (!plate.HasOppositePair)
            rows.Add(new PlateInfoRow("Atenção",
                "só bordas de um lado: numa foto, a perspectiva entra inteira no ângulo", Alert: true));
        else if (plate.SpreadDeg > 0.2)
            rows.Add(new PlateInfoRow("Atenção",
                "as bordas discordam em " + F2(plate.SpreadDeg) + "° " +
                "(perspectiva de foto ou placa fora de esquadro); a média compensa, mas o scanner é mais confiável",
                Alert: true));
        return rows;

        // A missing axis value is shown as a dash instead of a number.
        static string Axis(double? v) => v is { } value ? Signed(value) + " mm" : "—";

        static string? Move(string axis, double? v) => v is { } value ? axis + " " + Signed(-value) + " mm" : null;
    }

    /// <summary>
    /// Values within ±0.005 print as zero with no sign, values of at least 0.005 get an explicit
    /// "+", and negatives keep their minus. So 0.004 prints as zero and -0.003 prints as zero, not
    /// as a negative zero.
    /// </summary>
    private static string Signed(double v) => (v >= 0.005 ? "+" : "") + F2(Math.Abs(v) < 0.005 ? 0 : v);

    /// <summary>
    ///     mm por pixel da imagem, medido no próprio scan: mediana da distância rotacionada entre
    ///     furos vizinhos. Serve para pedir a placa perto da imagem cheia.
    /// </summary>
    internal static double? EstimateMmPerPx(ScanDetection? detection, CalibrationPattern pattern)
    {
        // Collects, for every detected hole, its distance to the detected neighbour on the right
        // and the one below, so each adjacent pair is counted once.
        if (detection is null) return null;
        var pitches = new List<double>();
        for (int r = 0; r < pattern.Rows; r++)
            for (int c = 0; c < pattern.Columns; c++)
            {
                if (detection.Pixels[r, c] is not { } m) continue;
                foreach (var (dr, dc) in new[] { (0, 1), (1, 0) })
                {
                    // Neighbours past the last row or column are skipped rather than read out of
                    // range.
                    if (r + dr >= pattern.Rows || c + dc >= pattern.Columns) continue;
                    if (detection.Pixels[r + dr, c + dc] is not { } n)
                        continue;
                    pitches.Add(Math.Sqrt((n.X - m.X) * (n.X - m.X) + (n.Y - m.Y) * (n.Y - m.Y)));
                }
            }
        if (pitches.Count == 0) return null;
        pitches.Sort();
        // With an even count this takes the upper middle value. Pitches [9.8, 10.0, 10.1, 10.3]
        // pick index 2, 10.1 px; with a 5 mm pattern pitch that gives about 0.495 mm/px.
        double median = pitches[pitches.Count / 2];
        // A zero median would divide by zero, so it yields null like an empty list does.
        return median > 0 ? pattern.PitchMm / median : null;
    }

    public void SelectMark(ScanMarkItem? mark)
    {
        // Selecting the mark that is already selected, including null twice, changes nothing and
        // skips the text refresh.
        if (ReferenceEquals(SelectedMark, mark)) return;
        // The old mark's flag is cleared before switching, so at most one mark shows as selected.
        if (SelectedMark is not null) SelectedMark.IsSelected = false;
        SelectedMark = mark;
        if (mark is not null) mark.IsSelected = true;
        RefreshSelectedMarkText();
    }

    private void EditSelected(Action<ScanMarkItem> edit)
    {
        // Without a selection the edit is ignored. Otherwise MarksChanged always follows, so the
        // plate panel and result never outlive an edit.
        var mark = SelectedMark;
        if (mark is null) return;
        edit(mark);
        MarksChanged();
    }

    private void ResetAllMarks()
    {
        foreach (var m in Marks) m.Reset();
        MarksChanged();
    }

    /// <summary>Mudou alguma marca: o problema de outra deixa de valer, e o cálculo antigo vira lixo.</summary>
    public void MarksChanged()
    {
        // Only the selected mark's problem is cleared here. Other marks keep theirs until
        // ComputeAsync clears them all.
        SelectedMark?.SetProblem(null);
        RefreshSelectedMarkText();
        // Staleness is flagged only while the plate panel is shown.
        if (HasPlatePanel) IsPlateStale = true;
        if (HasResult)
        {
            // The result is discarded and replaced by a message asking for a new computation.
            ClearResult();
            ResultSummary = "As marcas mudaram: calcule a correção de novo.";
        }
    }

    private void RefreshSelectedMarkText()
    {
        // Arm order sets precedence: a mark that is both a problem and adjusted shows the problem
        // text, and detected is the fallback for any selected mark.
        SelectedMarkText = SelectedMark switch
        {
            { IsProblem: true } m => $"Marca {m.Label}: {m.ProblemText}. Confira se está no anel certo, ajuste ou remova.",
            { IsExcluded: true } m => $"Marca {m.Label}: removida da medição.",
            { IsMissing: true } m => $"Marca {m.Label}: não encontrada. Arraste até o anel ou clique em Adicionar.",
            { IsAdjusted: true } m => $"Marca {m.Label}: ajustada à mão.",
            { } m => $"Marca {m.Label}: detectada.",
            _ => "Clique numa marca para selecioná-la.",
        };
    }

    /// <summary>
    /// With HasResult false, MarksChanged stops posting the stale-result message.
    /// </summary>
    private void ClearResult()
    {
        _result = null;
        _resultCenteredOnPlate = false;
        _resultOverlay = null;
        OverlayNote = string.Empty;
        Errors = null;
        HasResult = false;
        ShowErrorMap = false;
        ResultSummary = string.Empty;
    }

    private async Task ComputeAsync()
    {
        // Each run starts clean: the previous result and every mark's problem are cleared, so
        // magenta marks reflect only this run.
        ClearResult();
        foreach (var m in Marks) m.SetProblem(null);
        // These two preconditions throw rather than set a summary: a scan with marks and an
        // existing base .cor file are both required.
        if (_detection is null || Marks.Count == 0)
            throw new InvalidOperationException("Abra o scan do gabarito antes de calcular.");
        if (_session.BaseCorrectionPath is null || !File.Exists(_session.BaseCorrectionPath))
            throw new InvalidOperationException(
                "Não há o .cor da marcação guardado. Gere o gabarito por esta tela antes de marcar.");

        // Declining either confirmation ends the run quietly, with the result already cleared.
        if (!await ConfirmBaseCorrectionAsync()) return;

        MachineGeometry? geometry = await ResolveMarkingGeometryAsync();
        if (geometry is null) return;

        // Calcular de novo sobre um .cor já calibrado em cima do mesmo scan desloca o
        // campo o dobro. Fica no que já foi medido até o scan mudar.
        string? basePath = _session.BaseCorrectionPath;
        var calibratedMark = CalibratedCorInfo.TryRead(basePath, _session.BaseCorrectionSource);
        // The scan's MD5 is checked against what the base .cor records, which prevents the same
        // scan's correction from being applied on top of itself.
        if (CalibratedCorInfo.ScanAlreadyUsed(calibratedMark, _scanMd5))
            throw new InvalidOperationException(
                "Este scan já virou o .cor da marcação (" + _session.BaseCorrectionName + "): calcular de novo em " +
                "cima dele aplicaria a mesma correção duas vezes. Marque o gabarito com esse .cor e abra o scan novo. " +
                "Para refazer o cálculo deste scan, volte a base para o .cor que estava carregado quando ele foi marcado " +
                "(\"Salvar G-code do gabarito\" com aquele .cor).");

        var pattern = _session.Pattern;
        int rows = pattern.Rows, cols = pattern.Columns;

        var usable = Marks.Where(m => m.IsUsable).ToList();
        var markedPoints = usable
            .Select((m, i) => new GridAssignment.MarkedPoint(i, m.Row, m.Col, m.X, m.Y, m.IsFound && !m.IsAdjusted))
            .ToList();
        GridAssignment.Result assignment = GridAssignment.Assign(pattern, markedPoints);
        // An invalid assignment blocks the run. Each offending mark, indexed into usable, is
        // tagged so it shows in magenta.
        if (!assignment.IsValid)
        {
            foreach (int i in assignment.Conflicts) usable[i].SetProblem("disputa o mesmo anel com outra marca");
            foreach (int i in assignment.Outside) usable[i].SetProblem("longe de qualquer anel do gabarito");
            RefreshSelectedMarkText();
            ResultSummary = $"Cálculo barrado: {assignment.Conflicts.Count + assignment.Outside.Count} marca(s) em " +
                            "magenta não correspondem a um anel único do gabarito (duas no mesmo anel, ou fora dos anéis). " +
                            "Ajuste ou remova cada uma e calcule de novo.";
            return;
        }
        // The returned count of marks that changed cell is only reported in the note. The loop
        // below indexes the grid by each mark's Row and Col.
        int reassigned = ApplyAssignment(usable, assignment, rows, cols);

        // Cells with no usable mark stay null and reach GridErrors as missing.
        var measuredPx = new (double X, double Y)?[rows, cols];
        foreach (var m in usable) measuredPx[m.Row, m.Col] = _detection.ForMeasurement((m.X, m.Y));

        // The scale is built from the pixel grid itself. Whether it is a perspective mapping is
        // kept with the result and mentioned by ScaleNote.
        ScanScale scale = BuildScanScale(measuredPx);

        var measured = new (double, double)?[rows, cols];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
                if (measuredPx[r, c] is var (x, y))
                    measured[r, c] = scale.ToMm(x, y);

        var errors = GridErrors.FromMeasuredPositions(pattern, measured);

        var scanOutliers = ErrorOutliers.Find(errors);
        // Each outlier is matched back to its mark by row and column to show its reason.
        foreach (var (row, col, _, problem, _) in scanOutliers)
            Marks.First(m => m.Row == row && m.Col == col).SetProblem(problem);
        // Absurd outliers (the summary calls them errors above 10 mm) block outright. The others
        // only ask for confirmation.
        var gabarito = scanOutliers.Where(o => o.Absurd).ToList();
        var deviating = scanOutliers.Where(o => !o.Absurd).ToList();
        if (scanOutliers.Count > 0)
        {
            RefreshSelectedMarkText();
            Errors = errors;
            ShowErrorMap = true;
        }
        if (gabarito.Count > 0)
        {
            ResultSummary = $"Cálculo barrado: {gabarito.Count} marca(s) com erro acima de " +
                            $"10 mm — {Describe(gabarito, gabarito.Count)}. " +
                            "Quase sempre é marcador no anel errado ou mancha tomada por anel: confira as marcas em " +
                            "magenta, ajuste ou remova, e calcule de novo." + ScaleNote(scale);
            return;
        }
        if (deviating.Count > 0)
        {
            OutliersDialog.Message =
                $"{deviating.Count} marca(s) destoam das vizinhas (em magenta no scan): {Describe(deviating, deviating.Count)}.\n\n" +
                "Isso costuma ser marcador no anel errado ou mancha tomada por anel. " +
                "Mas também acontece de verdade na borda de um gabarito MAIOR que a área calibrada no .cor da " +
                "marcação, onde a distorção muda de repente.\n\n" +
                "Se as marcas estão nos anéis certos, gere assim mesmo.";
            // Any answer other than Sim cancels, leaving the error map visible.
            if (await OutliersDialog.OpenAsync() != PopupDialogResult.Sim)
            {
                ResultSummary = $"Cálculo cancelado: {deviating.Count} marca(s) destoando das vizinhas (em magenta). " +
                                "Confira, ajuste ou remova, e calcule de novo." + ScaleNote(scale);
                return;
            }
        }

        ProductionPlateFit? plateFit = null;
        string? plateError = null;
        // A failed plate fit is kept as a message. It blocks only when alignment to the production
        // plate is turned on.
        try { plateFit = FitProductionPlate(pattern, measured, scale); }
        catch (InvalidOperationException ex) { plateError = ex.Message; }

        if (AlignToProductionPlate && plateFit is null)
        {
            Errors = errors;
            ShowErrorMap = true;
            ResultSummary = "Cálculo barrado: não deu para alinhar à placa de produção. " + plateError +
                            " Desmarque \"Alinhar à placa de produção\" para gerar só a correção de forma.";
            return;
        }

        CorrectionFile basis = CorrectionFile.Load(basePath);
        FieldCalibrationContext context = _context();
        // Geometry is mapped at the base file's bits per mm, with the session's template shift
        // overriding the shift values.
        GalvoFieldMapping mapping = geometry.ToMapping(basis.BitsPerMm) with
        {
            TemplateShiftXMm = _session.TemplateShiftXMm,
            TemplateShiftYMm = _session.TemplateShiftYMm,
        };
        // The plate correction is passed only when aligning, and the check above guarantees
        // plateFit is not null in that case.
        CorrectionSolveResult result = CorrectionSolver.Solve(
            basis, mapping, errors, Gain, null,
            ExtendOutsideGrid ? OutsideGridMode.Proportional : OutsideGridMode.Fade,
            AlignToProductionPlate ? plateFit!.Correction : null);

        double maxDeltaMm = result.MaxDeltaBits / basis.BitsPerMm;
        // The allowed change grows with gain above 1 and with the plate shift. At 500 bits/mm, a
        // MaxDeltaBits of 6000 is 12 mm, which is blocked at gain 1 without plate shift but
        // allowed at gain 1.5 (limit 15 mm).
        double limitMm = 10.0 * Math.Max(1.0, Gain) + result.MaxPlateShiftMm;
        if (maxDeltaMm > limitMm)
        {
            Errors = errors;
            ShowErrorMap = true;
            ResultSummary = $"Cálculo barrado: o maior ajuste na tabela seria {F3(maxDeltaMm)} mm, " +
                            $"acima do limite de {F3(limitMm)} mm para este passo. " +
                            $"Confira as medidas da peça e as marcas.";
            return;
        }

        // The result fields are written only after every check has passed, together with the scan
        // hash they came from.
        _result = result;
        _resultContext = (geometry, usable.Count, scale.IsPerspective);
        _resultExtendedOutside = ExtendOutsideGrid;
        _resultPlate = (plateFit, AlignToProductionPlate);
        _resultOverlayOnPlate = AlignToProductionPlate;
        // When aligning, the overlay shows real positions relative to the plate. Otherwise it
        // shows commanded positions offset by the template shift.
        _resultOverlay = AlignToProductionPlate
            ? CalibrationOverlay.RealPositions(errors, plateFit!.Correction)
            : CalibrationOverlay.CommandedPositions(errors, (_session.TemplateShiftXMm, _session.TemplateShiftYMm));
        _resultScanMd5 = _scanMd5;
        Errors = errors;
        HasResult = true;
        ShowErrorMap = true;

        // A tolerance that is not positive falls back to 0.05 mm.
        double tolerance = ToleranceMm > 0 ? ToleranceMm : 0.05;
        // Radial error of each present cell, e.g. DX 0.03 and DY 0.04 give 0.05 mm, which counts
        // as within the default tolerance.
        var dists = errors.Present().Select(e => Math.Sqrt(e.DX * e.DX + e.DY * e.DY)).ToList();
        int within = dists.Count(d => d <= tolerance);
        string note = $"Erro medido: RMS {F3(result.InputRmsMm)} mm, máximo {F3(result.InputMaxMm)} mm " +
                      $"({usable.Count} marcas" + (result.FilledMissingMarks > 0
                          ? $", {result.FilledMissingMarks} preenchidas pelas vizinhas" : "") +
                      $"). {within} de {dists.Count} dentro da tolerância de {F3(tolerance)} mm. " +
                      $"Maior ajuste na tabela: {result.MaxDeltaBits} bits ({F3(maxDeltaMm)} mm).";
        if (reassigned > 0) note += $" {reassigned} marcador(es) mudaram de célula pela posição no grid.";
        // Deviating marks that the user accepted are put at the front of the note.
        if (deviating.Count > 0)
            note = $"ATENÇÃO: {deviating.Count} marca(s) destoando das vizinhas (em magenta) entraram no cálculo " +
                   "por escolha sua. " + note;
        if (within == dists.Count)
            note += " Tudo dentro da tolerância: gravar este .cor é opcional.";
        note += ExtendOutsideGrid
            ? " Fora do gabarito: correção da borda continuada proporcionalmente até a borda do campo."
            : " Fora do gabarito: a correção some em 1 passo e o resto do campo fica com o .cor antigo.";
        note += PlateSummary(plateFit, AlignToProductionPlate, _session.BasePlateAligned);
        note += " Configuração da marcação usada: " + geometry.Describe() + ".";
        // Warns when a confirmed machine connection reports a different geometry from the one used
        // for marking.
        if (context.IsCorrectionConfirmed && !context.Geometry.SameAs(geometry))
            note += " ATENÇÃO: a máquina está com outra configuração agora (" + context.Geometry.Describe() +
                    "); o .cor gerado só vale com a configuração da marcação.";
        // Without a confirmed connection, the note says that the geometry and .cor come only from
        // the template.
        if (!context.IsCorrectionConfirmed)
            note += " Máquina não conectada: o .cor e a configuração vêm do gabarito, sem conferir com a máquina.";
        ResultSummary = note + ScaleNote(scale);
    }

    /// <summary>As marcas apontadas (linha e coluna contadas de 1) com o motivo de cada uma.</summary>
    private static string Describe(IReadOnlyList<(int R, int C, double ErrorMm, string Reason, bool Absurd)> marks, int count)
        => string.Join("; ", marks.Take(count).Select(m => $"linha {m.R + 1}, coluna {m.C + 1} ({m.Reason})"));

    /// <summary>
    /// Any side other than Left, Right or Top is named as the bottom side.
    /// </summary>
    private static string SideName(PlateSide side) => side switch
    {
        PlateSide.Left => "esquerda",
        PlateSide.Right => "direita",
        PlateSide.Top => "topo",
        _ => "base"
    };
}
