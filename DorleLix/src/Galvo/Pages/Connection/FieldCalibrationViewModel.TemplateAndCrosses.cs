/*
 * Covers the template and crosses step of field calibration. Saving the template resolves which
 * base .cor will be loaded, places the grid on the calibration plate or at the origin, checks it
 * fits the work area, records the parameters and base-correction snapshot in `_session`, and then
 * writes the G-code. Once the engraved plate is scanned, `MeasureRealPositions` turns the scan's
 * marks into real positions in mm. `MeasureCrossesAsync` and `SaveOverlayAsync` build on those
 * positions to solve a refined correction or to write a verification G-code. The plate-alignment
 * helpers fill the panel that shows the detected plate edges and info rows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using DorleLix.Modules.Galvo.Calibration;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DorleLix.Modules.Galvo.Pages.Connection;

public sealed partial class FieldCalibrationViewModel
{
    /// <summary>
    /// Validates the current pattern, resolves the base .cor and checks the fit before the save
    /// dialog opens, so a grid that does not fit never reaches the file picker.
    /// </summary>
    private async Task SaveTemplateAsync()
    {
        var pattern = CurrentPattern;
        pattern.Validate();

        var context = _context();
        var basePath = await ResolveTemplateBaseAsync(context);
        // Null means the user cancelled the base dialog or had no base to choose, so nothing is
        // written and the session is left untouched.
        if (basePath is null)
            return;
        // Deslocar a malha para onde ela cai de verdade antes de conferir a área de trabalho.
        var shift = TemplateShiftFor(IsPlateAligned(basePath, context), pattern, context.AreaSizeMm);
        EnsureFitsWorkArea(pattern, shift, context.Geometry, context.AreaSizeMm);
        var path = await _files.PickSaveAsync(new FilePickerSaveOptions
        {
            Title = "Salvar gabarito de calibração",
            FileTypeChoices = new[] { GcodeFileType },
            SuggestedFileName = $"gabarito-calibracao-{pattern.Columns}x{pattern.Rows}.gcode",
            DefaultExtension = "gcode",
            ShowOverwritePrompt = true
        });
        if (string.IsNullOrWhiteSpace(path))
            return;

        // One timestamp is shared by `TemplateCreatedAt` and the base-correction snapshot, so both
        // carry the same creation time.
        var created = DateTime.Now;
        _session.GridSize = pattern.Columns;
        _session.GridRows = pattern.Rows;
        _session.PitchMm = pattern.PitchMm;
        _session.MarkRadiusMm = pattern.MarkRadiusMm;
        // The session power and speed must be set before `WriteTemplateAsync`, because that method
        // reads them from `_session` rather than from the screen.
        _session.PowerPercent = PowerPercent;
        _session.SpeedMmPerSecond = SpeedMmPerSecond;
        _session.TemplateCreatedAt = created;
        _session.Geometry = context.Geometry;
        _session.BasePlateAligned = IsPlateAligned(basePath, context);
        // Recomputed from the same inputs as the checked shift above, so it has the same value;
        // storing it in the session lets `MeasureRealPositions` later subtract the same offset
        // from the commanded grid.
        var sessionShift = TemplateShiftFor(_session.BasePlateAligned, pattern, context.AreaSizeMm);
        _session.TemplateShiftXMm = sessionShift.X;
        _session.TemplateShiftYMm = sessionShift.Y;
        _session.SnapshotBaseCorrection(_sessionDirectory, basePath, created);
        await WriteTemplateAsync(path, context, (_session.TemplateShiftXMm, _session.TemplateShiftYMm));
        // The session file is written only after the G-code file; if writing the G-code throws,
        // the in-memory session has already changed but its file on disk has not.
        _session.Save(_sessionDirectory);
        RefreshBaseCorrectionText();
    }

    private async Task SaveOverlayAsync()
    {
        // Com a pré-visualização aberta vale o que está na tela: assim o arquivo nunca
        // difere do desenho com ela olhada, inclusive se um parâmetro mudou depois.
        IReadOnlyList<(int Row, int Col, double XMm, double YMm)> positions;
        bool onPlate;
        if (_resultOverlay is not null)
        {
            positions = _resultOverlay;
            onPlate = _resultOverlayOnPlate;
        }
        else
        {
            (positions, onPlate) = MeasureRealPositions();
        }

        var path = await _files.PickSaveAsync(new FilePickerSaveOptions
        {
            Title = "Salvar G-code de conferência",
            FileTypeChoices = new[] { GcodeFileType },
            SuggestedFileName = $"conferencia-calibracao-{DateTime.Now:yyyyMMdd-HHmm}.gcode",
            DefaultExtension = "gcode",
            ShowOverwritePrompt = true
        });
        if (string.IsNullOrWhiteSpace(path))
            return;

        // Na placa encaixada nos pinos o G-code leva o offset de marcação da máquina;
        // fora dela não leva deslocamento nenhum.
        var context = _context();
        // The choice follows the plate flag of the positions source (the preview or a fresh
        // measurement), not the current state of `AlignToProductionPlate`.
        var shift = onPlate
            ? (context.Geometry.MarkOffsetXMm, context.Geometry.MarkOffsetYMm)
            : (0d, 0d);
        // An area size of zero or less falls back to 200 mm, the same fallback
        // `WriteTemplateAsync` uses.
        await File.WriteAllTextAsync(path, CalibrationOverlay.BuildGcode(
            positions.Select(p => (p.XMm, p.YMm)), shift, _session.PowerPercent,
            _session.SpeedMmPerSecond, context.AreaSizeMm > 0 ? context.AreaSizeMm : 200));
        OverlayNote =
            $"G-code de conferência salvo ({positions.Count} cruzes): {Path.GetFileName(path)}. " +
            $"Grave com o .cor NOVO carregado, {(onPlate ? "na mesma placa encaixada nos pinos, sem mexer no offset de marcação desde agora. " : "com a peça EXATAMENTE onde os anéis foram gravados (sem tirar da mesa: meça por foto) e com o mesmo offset de marcação da gravação dos anéis. ")}" +
            "Cada cruz tem que cair no centro do seu anel; onde não cair, a distância é o erro que sobrou.";
    }

    /// <summary>
    /// Requires the scan with rings and crosses plus the session's stored base .cor, and asks the
    /// user to confirm the base and the marking geometry, where either can cancel. It then measures
    /// the crosses, solves a refined correction and fills the result state and summary.
    /// </summary>
    private async Task MeasureCrossesAsync()
    {
        ClearResult();
        // Pontos e anéis do mesmo scan: nunca a malha nominal contra as marcas de outro arquivo.
        if (_detection is null || _scanPattern is not { } pattern || _scanGray is null)
            throw new InvalidOperationException("Abra o scan da placa com os anéis e as cruzes antes.");

        // A correção de base é o .cor guardado nesta sessão, não o que estiver selecionado agora.
        if (_session.BaseCorrectionPath is null || !File.Exists(_session.BaseCorrectionPath))
            throw new InvalidOperationException("Não há o .cor da sessão guardado: carregue na máquina o .cor que gravou as cruzes e salve o G-code do gabarito por esta tela.");
        if (!await ConfirmBaseCorrectionAsync())
            return;
        var geometry = await ResolveMarkingGeometryAsync();
        if (geometry is null)
            return;
        var basePath = _session.BaseCorrectionPath;
        var info = CalibratedCorInfo.TryRead(basePath, _session.BaseCorrectionSource);
        // O .cor da sessão não pode já ser o resultado do próprio scan: aí a soma do
        // .cor com ele mesmo repete a correção.
        if (CalibratedCorInfo.ScanAlreadyUsed(info, _scanMd5))
            throw new InvalidOperationException($"Este scan já virou o .cor da sessão ({_session.BaseCorrectionName}): grave as cruzes com ele e abra o scan novo.");
        // Called before the cross detection, so a scan whose marks do not map one-to-one to rings
        // throws here first.
        var (positions, onPlate) = MeasureRealPositions();
        var grid = OverlayCrossDetector.Measure(_scanGray, _scanGrayWidth, _scanGrayHeight, _detection, pattern);
        var errors = new GridErrors(pattern, grid);
        var found = errors.Present().Count();
        // Integer division sets the threshold: on a 5×5 grid it is 25 / 2 = 12, so 12 crosses
        // found passes and 11 throws.
        if (found < pattern.Rows * pattern.Columns / 2)
            throw new InvalidOperationException($"Só {found} cruzes achadas dentro dos anéis. Confira se as cruzes foram gravadas sobre esta placa e se o scan é dela.");

        // A parte rígida é medida antes de ser descontada, para entrar no resumo.
        var rigid = CalibrationOverlay.RigidPart(errors);
        // Sem os pinos, a parte rígida é a peça que andou entre os anéis e as cruzes: só a
        // forma entra na correção. Com os pinos como referência ela fica.
        if (!onPlate)
            errors = CalibrationOverlay.WithoutRigidPart(errors);
        // Deslocamento médio das posições reais em relação à malha nominal.
        var shift = (
            X: positions.Average(p => p.XMm - pattern.MarkPosition(p.Row, p.Col).Item1),
            Y: positions.Average(p => p.YMm - pattern.MarkPosition(p.Row, p.Col).Item2));
        var baseCor = CorrectionFile.Load(basePath);
        var mapping = geometry.ToMapping(baseCor.BitsPerMm);
        // Na placa alinhada aos pinos o mapeamento vai sem os offsets.
        if (onPlate)
            mapping = mapping.WithoutOffsets();
        // `mapping` is a record, so the `with` expression makes a copy that overrides only the two
        // template-shift fields.
        mapping = mapping with
        {
            TemplateShiftXMm = shift.X,
            TemplateShiftYMm = shift.Y,
        };
        // `ExtendOutsideGrid` chooses how the correction continues beyond the measured grid:
        // proportional extension, or fading out.
        var solved = CorrectionSolver.Solve(baseCor, mapping, errors, Gain, outsideGrid: ExtendOutsideGrid ? OutsideGridMode.Proportional : OutsideGridMode.Fade);
        _result = solved;
        // `_resultPlate` is cleared and the scan's MD5 is kept with the result, tying the result
        // to this scan and not to a plate fit.
        _resultContext = (geometry, found, false);
        _resultExtendedOutside = ExtendOutsideGrid;
        _resultPlate = (null, false);
        _resultScanMd5 = _scanMd5;
        Errors = errors;
        HasResult = true;
        ShowErrorMap = true;
        // Critério por ponto, não pela RMS da malha: uma cruz que não trouxe a correção
        // esconderia-se na média.
        var tolerance = ToleranceMm > 0 ? ToleranceMm : 0.05;
        // Each residual is a Euclidean length: an error of (0.03, 0.04) mm gives 0.05 mm, which is
        // exactly at the default tolerance and counts as inside.
        var distance = errors.Present()
            .Select(e => Math.Sqrt(e.Item1 * e.Item1 + e.Item2 * e.Item2))
            .ToList();
        var insideTolerance = distance.Count(m => m <= tolerance);
        // Acima de 0,4 mm do centro a medida da cruz subestima o erro.
        var overCrossHalf = distance.Count(m => m > 0.4);
        ResultSummary =
            $"Conferência pelas cruzes ({_session.BaseCorrectionName}): {found} de {pattern.Rows * pattern.Columns} medidas. " +
            $"Sobra RMS {F3(errors.RmsMm)} mm, máximo {F3(errors.MaxMm)} mm; {insideTolerance} dentro da tolerância de {F3(tolerance)} mm. " +
            (insideTolerance == found
                ? "O .cor está dentro da tolerância: não precisa refinar."
                : $"\"Salvar e carregar na máquina\" grava esse .cor com a sobra corrigida (maior ajuste {F3(solved.MaxDeltaBits / baseCor.BitsPerMm)} mm).") +
            (overCrossHalf > 0
                ? $" Em {overCrossHalf} ponto(s) a cruz passou de {F(0.4)} mm do centro: ali a medida subestima, então confira de novo depois de refinar."
                : "") +
            $" Parte rígida da sobra: X {F3(rigid.Item1)} mm, Y {F3(rigid.Item2)} mm, giro {F3(rigid.Item3)}°" +
            (onPlate
                ? " (incluída na correção: os pinos são a referência)."
                : " (descontada: sem pinos, é a peça que andou entre os anéis e as cruzes; só a forma entra na correção).");
    }

    /// <summary>(posição real para o G-code de conferência, se ela casa com o quadro da
    /// placa da máquina). Chamado com o scan aberto.</summary>
    private (IReadOnlyList<(int Row, int Col, double XMm, double YMm)> Positions, bool OnPlate) MeasureRealPositions()
    {
        // Without `_detection`, a scan pattern or at least one mark there is nothing to assign, so
        // this throws instead of returning an empty list.
        if (_detection is null || _scanPattern is not { } pattern || Marks.Count == 0)
            throw new InvalidOperationException("Abra o scan do gabarito antes.");
        // Pontos e anéis do mesmo scan: medir as cruzes sobre as marcas de outro arquivo,
        // ou sobre a malha montada à mão (sem nenhum scan alinhado), daria números sem dono.
        var usable = Marks.Where(m => m.IsUsable).ToList();
        // The index `i` is the mark's position in `usable`, which lets `CellOf` map back through
        // `usable[index]`; the last flag is true only for marks found automatically and not
        // adjusted by hand.
        var points = usable
            .Select((m, i) => new GridAssignment.MarkedPoint(i, m.Row, m.Col, m.X, m.Y, m.IsFound && !m.IsAdjusted))
            .ToList();
        var assignment = GridAssignment.Assign(pattern, points);
        if (!assignment.IsValid)
            throw new InvalidOperationException(
                "Há marcas que não correspondem a um anel único: clique em \"Calcular correção\" para vê-las em magenta e acerte antes.");

        // Cells stay null where no mark was assigned, and those gaps carry through to `grid` and
        // `measured`.
        var cells = new (double X, double Y)?[pattern.Rows, pattern.Columns];
        foreach (var (index, cell) in assignment.CellOf)
            cells[cell.Item1, cell.Item2] = _detection.ForMeasurement(new(usable[index].X, usable[index].Y));
        // A escala do scan sai das posições detectadas.
        var scale = BuildScanScale(cells);
        var grid = new (double X, double Y)?[pattern.Rows, pattern.Columns];
        for (var row = 0; row < pattern.Rows; row++)
        for (var col = 0; col < pattern.Columns; col++)
            if (cells[row, col] is { } cross)
                grid[row, col] = scale.ToMm(cross.X, cross.Y);
        var measured = GridErrors.FromMeasuredPositions(pattern, grid);
        // Without plate alignment, positions are the commanded ones with the session's template
        // shift applied, and `OnPlate` is false.
        if (!AlignToProductionPlate)
            return (CalibrationOverlay.CommandedPositions(
                measured, (_session.TemplateShiftXMm, _session.TemplateShiftYMm)), false);
        // With plate alignment, the production-plate fit supplies the correction that maps
        // measured positions to real ones on the plate.
        var fit = FitProductionPlate(pattern, grid, scale);
        return (CalibrationOverlay.RealPositions(measured, fit.Correction), true);
    }

    /// <summary>
    /// Uses the current pattern, power and speed from the screen and does not touch `_session`,
    /// unlike the G-code template.
    /// </summary>
    private async Task SaveTemplateSvgAsync()
    {
        var pattern = CurrentPattern;
        pattern.Validate();

        var path = await _files.PickSaveAsync(new FilePickerSaveOptions
        {
            Title = "Salvar SVG do gabarito de calibração",
            FileTypeChoices = new[] { new FilePickerFileType("Desenho SVG") { Patterns = new[] { "*.svg" } } },
            SuggestedFileName = $"gabarito-calibracao-{pattern.Columns}x{pattern.Rows}.svg",
            DefaultExtension = "svg",
            ShowOverwritePrompt = true
        });
        if (string.IsNullOrWhiteSpace(path))
            return;

        await File.WriteAllTextAsync(path, pattern.BuildSvg(PowerPercent, SpeedMmPerSecond));
    }

    /// <summary>
    /// Reads pattern, power and speed from `_session`, so it reflects what `SaveTemplateAsync` just
    /// stored and not any later edits on screen.
    /// </summary>
    private Task WriteTemplateAsync(string path, FieldCalibrationContext context, (double X, double Y) shift) =>
        File.WriteAllTextAsync(path, _session.Pattern.BuildGcode(
            _session.PowerPercent, _session.SpeedMmPerSecond,
            context.AreaSizeMm > 0 ? context.AreaSizeMm : 200, shift.X, shift.Y));

    /// <summary>Deslocamento do gabarito: no centro da placa de calibração quando o .cor de
    /// base foi alinhado à placa, limitado para a malha caber na área de trabalho.</summary>
    internal static (double X, double Y) TemplateShiftFor(bool basePlateAligned, CalibrationPattern pattern, double areaMm)
    {
        // A base not aligned to the plate keeps the grid at the origin, with no shift.
        if (!basePlateAligned)
            return (0, 0);
        var (x, y) = ProductionPlate.CalibrationPlateCenter;
        // When the area is unknown (zero or less), the plate centre is used without clamping.
        if (areaMm > 0)
        {
            // For example, a 200 mm area with a 120 mm span and 2 mm mark radius gives maxX = 100
            // − (60 + 2) = 38, so the centre is clamped into [−38, 38]; a span too wide for the
            // area gives 0 and centres the grid.
            var maxX = Math.Max(0, areaMm / 2 - (pattern.SpanXMm / 2 + pattern.MarkRadiusMm));
            var maxY = Math.Max(0, areaMm / 2 - (pattern.SpanYMm / 2 + pattern.MarkRadiusMm));
            x = Math.Clamp(x, -maxX, maxX);
            y = Math.Clamp(y, -maxY, maxY);
        }
        return (x, y);
    }

    internal static void EnsureFitsWorkArea(CalibrationPattern pattern, (double X, double Y) shift, MachineGeometry geometry, double areaMm)
    {
        // The negated comparison also returns early for NaN, not only for zero or negative sizes.
        if (!(areaMm > 0))
            return;
        // The 0.5 mm margin lets a grid that overshoots the half-area by at most that much still
        // pass.
        var limit = areaMm / 2 + 0.5;
        // The reach adds the marking offset to the shift: a 120 mm span, 2 mm radius, 10 mm shift
        // and 5 mm offset give 60 + 2 + 15 = 77 mm, within the 100.5 mm limit of a 200 mm area.
        var reachX = pattern.SpanXMm / 2 + pattern.MarkRadiusMm + Math.Abs(shift.X + geometry.MarkOffsetXMm);
        var reachY = pattern.SpanYMm / 2 + pattern.MarkRadiusMm + Math.Abs(shift.Y + geometry.MarkOffsetYMm);
        if (reachX > limit || reachY > limit)
            throw new InvalidOperationException(
                $"O gabarito vai até {F2(reachX)} mm em X e {F2(reachY)} mm em Y do centro (com o deslocamento e o offset de marcação), " +
                $"e a área de trabalho vai até {F2(areaMm / 2)} mm. Diminua as marcas em X/Y ou o passo.");
    }

    private static bool IsPlateAligned(string corPath, FieldCalibrationContext context)
    {
        // The source path is passed only when this .cor is the currently loaded correction,
        // because the context's source path belongs to that file.
        var source = SamePath(corPath, context.CurrentCorrectionPath) ? context.CurrentCorrectionSourcePath : null;
        return CalibratedCorInfo.TryRead(corPath, source)?.PlateAligned ?? false;
    }

    private static bool SamePath(string? first, string? second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            return false;
        try
        {
            // Both paths are made absolute and compared without case; a path that cannot be
            // normalised counts as different rather than throwing.
            return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>O .cor que vai estar carregado quando o gabarito for marcado: o confirmado
    /// pela máquina ou, sem ela, o que o usuário escolher.</summary>
    private async Task<string?> ResolveTemplateBaseAsync(FieldCalibrationContext context)
    {
        var hasGuess = !string.IsNullOrWhiteSpace(context.CurrentCorrectionPath) && File.Exists(context.CurrentCorrectionPath);
        // A machine-confirmed correction that exists on disk is used without asking.
        if (context.IsCorrectionConfirmed && hasGuess)
            return context.CurrentCorrectionPath;

        // "Não" (keep the last known file) is offered only when such a file exists.
        UnconfirmedBaseDialog.Buttons = hasGuess
            ? PopupDialogButtons.Sim | PopupDialogButtons.Nao | PopupDialogButtons.Cancelar
            : PopupDialogButtons.Sim | PopupDialogButtons.Cancelar;
        UnconfirmedBaseDialog.Message =
            "A máquina não está conectada, então não dá para saber qual .cor vai estar carregado quando o gabarito for marcado" +
            (hasGuess ? $" (o último conhecido neste PC é {Path.GetFileName(context.CurrentCorrectionPath)})." : ".") +
            $"\n\nA configuração desta tela também vai ser gravada como a da marcação: {context.Geometry.Describe()}. " +
            "O melhor é gerar o gabarito no PC da máquina, com ela conectada.";
        var answer = await UnconfirmedBaseDialog.OpenAsync();
        // No expected MD5 or name is passed, so any valid .cor is accepted here.
        if (answer == PopupDialogResult.Sim)
            return await PickCorrectionFileAsync("Escolher o .cor que vai estar carregado na marcação", null, null);
        if (answer == PopupDialogResult.Nao && hasGuess)
            return context.CurrentCorrectionPath;
        // Cancel, or any other answer, returns null and stops the template save.
        return null;
    }

    /// <summary>
    /// A null MD5 means there is nothing to compare, so any file matches.
    /// </summary>
    private static bool Matches(string path, string? md5) =>
        md5 is null || string.Equals(FieldCalibrationSession.Md5Of(path), md5, StringComparison.OrdinalIgnoreCase);

    private async Task<string?> PickCorrectionFileAsync(string title, string? expectedMd5, string? expectedName)
    {
        var path = await _files.PickOpenAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = new[] { CorFileType }
        });
        if (string.IsNullOrWhiteSpace(path))
            return null;

        // Carregar já confere se o arquivo é um .cor válido.
        CorrectionFile.Load(path);
        // The comparison is by content hash, so a renamed copy of the same table passes and a
        // different table with the same name fails.
        if (!Matches(path, expectedMd5))
            throw new InvalidOperationException(
                $"O .cor escolhido ({Path.GetFileName(path)}) não é o que estava carregado na marcação ({expectedName}): o conteúdo é diferente. " +
                "Somar a correção a outra tabela gera um .cor errado.");
        return path;
    }

    /// <summary>
    /// The panel is shown whenever a detection exists, even if `plate` is null; edges are drawn
    /// only when both are present.
    /// </summary>
    private void ShowPlateAlignment(PlateAlignmentResult? plate, ScanDetection? detection, string? marksNote = null)
    {
        PlateEdges.Clear();
        _plate = plate;
        _plateMarksNote = marksNote;
        HasPlatePanel = detection is not null;
        IsPlateStale = false;
        RefreshPlateRows();
        if (plate is null || detection is null)
            return;

        // Line thickness is a quarter of the detected ring radius in pixels, never less than 1.
        var thickness = Math.Max(1, detection.RingRadiusPx / 4);
        foreach (var edge in plate.Edges)
            PlateEdges.Add(new PlateEdgeLine(
                new Point(edge.Start.Item1, edge.Start.Item2),
                new Point(edge.End.Item1, edge.End.Item2),
                thickness));
    }

    private void RefreshPlateRows()
    {
        // A hidden panel gets an empty row list, so stale rows from an earlier plate do not stay
        // bound.
        if (!HasPlatePanel)
        {
            PlateRows = Array.Empty<PlateInfoRow>();
            return;
        }

        var rows = BuildPlateRows(_plate, PlateWidthMm, PlateHeightMm).ToList();
        // The marks note, when present, is inserted first, above the plate rows.
        if (_plateMarksNote is not null)
            rows.Insert(0, new PlateInfoRow("Marcas usadas", _plateMarksNote, false));
        PlateRows = rows;
    }
}
