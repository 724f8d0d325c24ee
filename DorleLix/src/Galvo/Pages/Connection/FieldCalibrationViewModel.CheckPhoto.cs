using Avalonia.Platform.Storage;
using DorleLix.Modules.Galvo.Calibration;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Pages.Camera.Components;
using DorleLix.Modules.Shared.ViewModels;
using AvaloniaBitmap = Avalonia.Media.Imaging.Bitmap;

namespace DorleLix.Modules.Galvo.Pages.Connection;

/// <summary>
/// The calibration wizard, seen from the operator's side: which grid goes on the table
/// and how it is marked (step 1), then the printed drawing is loaded back in — by photo or
/// photocopier scan — to be measured and turned into the correction, all on one screen.
/// </summary>
public sealed partial class FieldCalibrationViewModel
{
    /// <summary>Writes the .cor in Downloads, and its companions next to it: which grid was
    /// used and the printable template. Without them, the next applications could not tell
    /// an unused grid from the same grid a second time.</summary>
    private async Task WriteCorCompanionsAsync(string corPath, FieldCalibrationContext context, (double X, double Y) nextShift)
    {
        var (geometry, marksUsed, perspective) = _resultContext;
        var (plateFit, plateApplied) = _resultPlate;
        // Example: "x.cor" gives "x-gabarito.gcode" in the same folder. A path with no folder
        // yields a relative file name.
        var templatePath = Path.Combine(
            Path.GetDirectoryName(corPath) ?? string.Empty,
            Path.GetFileNameWithoutExtension(corPath) + "-gabarito.gcode");
        await WriteTemplateAsync(templatePath, context, nextShift);
        var info = new CalibratedCorInfo
        {
            GeneratedAt = DateTime.Now,
            Machine = context.MachineLabel,
            CorMd5 = FieldCalibrationSession.Md5Of(corPath),
            BitsPerMm = _result.File.BitsPerMm,
            BaseName = _session.BaseCorrectionName,
            BaseMd5 = _session.BaseCorrectionMd5,
            Geometry = geometry,
            GridSize = _session.GridSize,
            GridRows = _session.GridRows,
            PitchMm = _session.PitchMm,
            MarkRadiusMm = _session.MarkRadiusMm,
            PowerPercent = _session.PowerPercent,
            SpeedMmPerSecond = _session.SpeedMmPerSecond,
            TemplateFileName = Path.GetFileName(templatePath),
            MeasuredRmsMm = _result.InputRmsMm,
            MeasuredMaxMm = _result.InputMaxMm,
            MarksUsed = marksUsed,
            MarksFilled = _result.FilledMissingMarks,
            MaxDeltaBits = _result.MaxDeltaBits,
            Gain = Gain,
            ExtendedOutsideGrid = _resultExtendedOutside,
            ScanPerspective = perspective,
            PlateAligned = ResultIsPlateAligned,
            PlateOffsetXMm = plateFit?.OffsetXMm,
            PlateOffsetYMm = plateFit?.OffsetYMm,
            PlateRotationDeg = plateFit?.RotationDeg,
            PlateAlignmentApplied = plateApplied,
            CenteredOnCalibrationPlate = _resultCenteredOnPlate,
            TemplateShiftXMm = _session.TemplateShiftXMm,
            TemplateShiftYMm = _session.TemplateShiftYMm,
            ScanMd5 = _resultScanMd5,
        };
        // The record is saved keyed by the .cor path, after the template has been written.
        info.Save(corPath);
    }

    // --- step 2 -------------------------------------------------------------

    /// <summary>
    /// Opens the photo, finds the plate and its crosses, scales the drawing over the photo
    /// and waits for confirmation: scan a drawing SENT to the machine and nothing else makes
    /// sense. Cached for the overlay and the calculation.
    /// </summary>
    private async Task OpenCheckPhotoAsync()
    {
        var path = await _files.PickOpenAsync(new FilePickerOpenOptions
        {
            Title = "Abrir foto do gabarito marcado",
            AllowMultiple = false,
            FileTypeFilter = [ImageFileType],
        });
        if (string.IsNullOrWhiteSpace(path)) return;

        var pattern = CurrentPattern;
        // Validate runs before the busy flag is set, so an invalid pattern throws without leaving
        // the screen marked as detecting.
        pattern.Validate();

        var borderPath = _plateBorderPath;
        var cachedBorder = _plateBorder;
        IsCheckDetecting = true;
        CheckSummary = "Procurando a placa e as marcas...";
        try
        {
            var (bitmap, detection, alignment, border, width, height) =
                await Task.Run(() =>
                {
                    // The border is read on the worker thread from values captured beforehand. It
                    // is loaded from disk only when nothing is cached.
                    var drawing = cachedBorder ?? LoadPlateBorder(borderPath);
                    byte[] gray;
                    int imgWidth, imgHeight;
                    using (var stream = File.OpenRead(path))
                    {
                        if (!CalibrationPointDetector.TryDecodeGray(stream, out gray, out imgWidth, out imgHeight))
                            throw new InvalidOperationException("Não foi possível abrir a imagem (use PNG, JPG ou BMP).");
                    }
                    var det = ScanMarkDetector.Detect(gray, imgWidth, imgHeight, pattern);
                    var plate = det == null ? null : PlateAlignment.Estimate(gray, imgWidth, imgHeight, det, pattern);
                    // The file is decoded twice: once to gray bytes for detection and once as the
                    // bitmap shown on screen.
                    return (new AvaloniaBitmap(path), det, plate, drawing, imgWidth, imgHeight);
                });

            // The old bitmap is disposed only after the new one and its detection succeeded. If
            // the background step throws, the previous photo and its marks stay on screen
            // untouched.
            CheckBitmap?.Dispose();

            _plateBorder = border;
            // This MD5 is checked later so that a photo that already produced the base .cor is
            // refused.
            _checkMd5 = FieldCalibrationSession.Md5Of(path);
            CheckComputeSummary = string.Empty;
            _checkDetection = detection;
            _checkPlate = alignment;
            _checkPattern = pattern;

            var mmPerPxDetected = EstimateMmPerPx(detection, pattern);
            // With no scale from the detection, a positive scanner DPI gives it, e.g. 600 dpi →
            // 25.4 / 600 ≈ 0.0423 mm per pixel. Without either, a fixed scale is used, so the
            // photo always gets a nonzero size in mm.
            CheckMmPerPx = mmPerPxDetected ?? (ScannerDpi is > 0 ? 25.4 / ScannerDpi.Value : 1016d / 24000d);
            CheckWidth = width;
            CheckHeight = height;
            CheckWidthMm = width * CheckMmPerPx;
            CheckHeightMm = height * CheckMmPerPx;
            CheckBitmap = bitmap;

            // The selection is dropped before the list is cleared, so no removed item stays
            // selected.
            SelectCheckMark(null);
            CheckMarks.Clear();
            if (detection != null)
            {
                // The hit radius is at least 4 px, e.g. a ring of 10 px gives 13 px.
                var radius = Math.Max(4, detection.RingRadiusPx * 1.3);
                foreach (var (row, col, _, _) in pattern.Marks())
                {
                    var found = detection.Pixels[row, col];
                    // Rings not found are placed at their predicted position and marked as not
                    // found, so the operator can drag them.
                    var (x, y) = found ?? detection.Predicted[row, col];
                    CheckMarks.Add(new ScanMarkItem(row, col, x, y, found.HasValue, radius));
                }
            }
            RebuildCheckDetection();
            RealignCheck();
        }
        finally
        {
            IsCheckDetecting = false;
        }
    }

    /// <summary>Picks the SVG the operator exports for the plate he is using — the same one
    /// he sends to the laser. It never changes the markers printed in step 1.</summary>
    private async Task PickPlateBorderAsync()
    {
        var path = await _files.PickOpenAsync(new FilePickerOpenOptions
        {
            Title = "Escolher o contorno da placa",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Desenho SVG")
                {
                    Patterns = ["*.svg"],
                },
            ],
        });
        if (string.IsNullOrWhiteSpace(path)) return;

        IsCheckDetecting = true;
        try
        {
            var drawing = await Task.Run(() => LoadPlateBorder(path));
            // Path and drawing are stored only after the SVG loaded, so a failed pick keeps the
            // previous border.
            _plateBorderPath = path;
            _plateBorder = drawing;
            TheoreticalDrawingText = $"Desenho teórico: contorno {drawing.Name} + o gabarito dos campos, gerado no centro da placa.";
            RealignCheck();
        }
        finally
        {
            IsCheckDetecting = false;
        }
    }

    private static TheoreticalDrawing LoadPlateBorder(string path)
    {
        if (!File.Exists(path))
            throw new InvalidOperationException("O contorno da placa " + Path.GetFileName(path) + " não foi encontrado.");
        try
        {
            return TheoreticalDrawing.Load(path);
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Não foi possível ler o desenho " + Path.GetFileName(path) + ": " + ex.Message, ex);
        }
    }


    /// <summary>Links the chosen mark and puts its detail — including the per-mark edit
    /// commands — in the panel the operator points his eyes at.</summary>
    public void SelectCheckMark(ScanMarkItem mark)
    {
        // Picking the same mark again does nothing. Null deselects.
        if (ReferenceEquals(SelectedCheckMark, mark)) return;
        var previous = SelectedCheckMark;
        if (previous != null) previous.IsSelected = false;
        SelectedCheckMark = mark;
        if (mark != null) mark.IsSelected = true;
        RefreshSelectedCheckMarkText();
    }

    /// <summary>Applies a per-mark edit, drops a held answer that no longer matches what is
    /// on screen, and re-describes the mark in the panel.</summary>
    private void EditSelectedCheck(Action<ScanMarkItem> edit)
    {
        var mark = SelectedCheckMark;
        if (mark == null) return;
        edit(mark);
        CheckMarksChanged();
    }

    /// <summary>Called by the marks layer whenever a ring moved, was added or was removed.</summary>
    public void CheckMarksChanged()
    {
        // moving the ring is the fix: the magenta disputes and the yellow outliers recalculate
        SelectedCheckMark?.SetProblem(null);
        // the answer didn't have the moved rings — it can no longer be used
        if (_resultCenteredOnPlate && HasResult)
        {
            ClearResult();
            CheckComputeSummary = ResultSummary = "Os anéis mudaram: calcule a correção de novo.";
        }
        RebuildCheckDetection();
        RealignCheck();
        RefreshSelectedCheckMarkText();
    }

    /// <summary>Says, in the operator's words, what the selected ring needs from him.</summary>
    private void RefreshSelectedCheckMarkText()
    {
        var mark = SelectedCheckMark;
        SelectedCheckMarkText = mark == null
            ? "Clique num anel para selecioná-lo."
            : mark.IsProblem ? $"Anel {mark.Label}: {mark.ProblemText}. Confira se está no anel certo, ajuste ou remova."
            : mark.IsExcluded ? $"Anel {mark.Label}: removido da medição."
            : mark.IsMissing ? $"Anel {mark.Label}: não encontrado. Arraste até o anel ou clique em Adicionar."
            : mark.IsAdjusted ? $"Anel {mark.Label}: ajustado à mão."
            : $"Anel {mark.Label}: detectado.";
    }

    private void RebuildCheckDetection()
    {
        // Reset before the early return, so a failed or absent detection never leaves a stale
        // effective detection for the calculation.
        _checkEffective = null;
        _checkAssignmentProblems = 0;
        if (_checkDetection == null || _checkPattern == null) return;

        // The magenta/outlier answers are recomputed from scratch on every rebuild — moving
        // two misplaced rings at once must clear both, not just the first.
        foreach (var mark in CheckMarks) mark.SetProblem(null);

        // Dropped rings (click removed / double-clicked away) simply don't enter the fit.
        var used = CheckMarks.Where(m => m.IsUsable).ToList();

        var pred = new (double X, double Y)?[_checkPattern.Rows, _checkPattern.Columns];
        // The index is the position in `used`. Conflicts, Outside and CellOf all index back into
        // `used`, not into CheckMarks. A ring counts as detected only if the detector found it and
        // nobody moved it by hand.
        var points = used
            .Select((m, i) => new GridAssignment.MarkedPoint(
                i, m.Row, m.Col, m.X, m.Y, m.IsFound && !m.IsAdjusted))
            .ToList();
        GridAssignment.Result assignment = null;
        try
        {
            // Fewer than 4 rings are not enough to fit a lattice, so each ring keeps its own cell.
            if (points.Count >= 4)
                assignment = GridAssignment.Assign(_checkPattern, points);
        }
        catch (ArgumentException)
        {
            // Points too scattered to fit a lattice: every ring keeps its own place.
            assignment = null;
        }

        if (assignment == null)
        {
            foreach (var mark in used) pred[mark.Row, mark.Col] = (mark.X, mark.Y);
        }
        else
        {
            // Conflicting and outside rings are counted once each. Any nonzero count bars the
            // calculation in ComputeFromCheckAsync.
            var dropped = new HashSet<int>(assignment.Conflicts.Concat(assignment.Outside));
            foreach (var index in assignment.Conflicts) used[index].SetProblem("disputa o mesmo anel com outra marca");
            foreach (var index in assignment.Outside) used[index].SetProblem("longe de qualquer anel do gabarito");
            _checkAssignmentProblems = dropped.Count;

            // Marks are reassigned only for a valid assignment. Positions in CellOf are still used
            // either way.
            if (assignment.IsValid)
                ApplyAssignment(CheckMarks, used, assignment,
                    _checkPattern.Rows, _checkPattern.Columns);
            for (var i = 0; i < used.Count; i++)
                if (!dropped.Contains(i) && assignment.CellOf.TryGetValue(i, out var rc))
                    pred[rc.Row, rc.Col] = (used[i].X, used[i].Y);
        }

        // Predicted positions, mirroring and ring radius come from the original detection. Only
        // the found positions are rebuilt from the operator's marks.
        _checkEffective = new ScanDetection(
            pred,
            _checkDetection.Predicted,
            _checkDetection.Mirrored,
            _checkDetection.OrientationFromMarks,
            _checkDetection.RingRadiusPx)
        { LatticeExtent = _checkDetection.LatticeExtent, NativeCount = _checkDetection.NativeCount };
    }

    /// <summary>
    /// Flags the rings that look wrongly measured: over 10 mm from where a straight line
    /// through their neighbours says they are. They are not blocked — the operator decides,
    /// in the correction box, whether they are stains (or foreseen outside-grid cells).
    /// </summary>
    private void FlagCheckOutliers(
        CheckAlignment alignment,
        ScanDetection detection,
        CalibrationPattern pattern)
    {
        // This clears only outlier texts. It tells them from assignment problems by exact string
        // comparison, so the messages passed to SetProblem in RebuildCheckDetection must stay
        // identical to the ones in IsAssignmentProblem.
        foreach (var mark in CheckMarks.Where(m => m.IsProblem && m.ProblemText is not null
                 && !IsAssignmentProblem(m.ProblemText)))
            mark.SetProblem(null);

        // Outliers are flagged only when the plate was found strongly. Otherwise the old outlier
        // texts are cleared and nothing new is raised.
        if (alignment.Mode != CheckAlignMode.Plate)
        {
            RefreshSelectedCheckMarkText();
            return;
        }
        try
        {
            var measurement = TheoreticalOverlay.MeasureForCorrection(alignment, detection, pattern);
            foreach (var (row, col, _, text, _)
                     in ErrorOutliers.Find(measurement.ShapeErrors))
            {
                var mark = CheckMarks.FirstOrDefault(m => m.Row == row && m.Col == col && m.IsUsable);
                // An existing problem, such as a magenta assignment dispute, is not overwritten by
                // an outlier text.
                if (mark != null && !mark.IsProblem) mark.SetProblem(text);
            }
        }
        catch (InvalidOperationException) { }

        RefreshSelectedCheckMarkText();
    }

    /// <summary>Magenta answers the assignment raises themselves — the rest are outliers.</summary>
    private static bool IsAssignmentProblem(string text) =>
        text == "disputa o mesmo anel com outra marca"
        || text == "longe de qualquer anel do gabarito";

    /// <summary>
    /// Measures the corrected grid against the theoretical overlay and turns the gaps and
    /// offsets into the correction — matching by name, so a wrong position never lands on
    /// someone else's gap. Points too far off are listed and make this refuse.
    /// </summary>
    private async Task ComputeFromCheckAsync()
    {
        ClearResult();
        CheckComputeSummary = string.Empty;

        if (CheckBitmap == null || _checkEffective == null || _checkPattern == null || _theoreticalDrawing == null)
            throw new InvalidOperationException("Abra a foto do gabarito marcado antes de calcular.");
        var detection = _checkEffective;

        // Magenta rings bar the calculation before any file or plate checks run.
        if (_checkAssignmentProblems > 0)
        {
            ResultSummary = CheckComputeSummary =
                $"Cálculo barrado: {_checkAssignmentProblems} marcador(es) em magenta não correspondem a um anel único do gabarito "
                + "(dois no mesmo anel, ou fora dos anéis). Arraste cada um para o anel certo ou remova, e calcule de novo.";
            return;
        }

        if (_session.BaseCorrectionPath == null || !File.Exists(_session.BaseCorrectionPath))
            throw new InvalidOperationException("Não há o .cor da marcação guardado. Gere o gabarito por esta tela (etapa 1) antes de marcar.");

        var designed = _session.Pattern;
        var produced = _checkPattern;
        // Rows, columns and pitch must match the pattern the base .cor was marked with. The pitch
        // is compared within 1e-9 mm.
        if (designed.Columns != produced.Columns || designed.Rows != produced.Rows
            || Math.Abs(designed.PitchMm - produced.PitchMm) > 1e-9)
        {
            throw new InvalidOperationException(
                $"A foto foi lida com o gabarito dos campos ({produced.Label}, passo {F(produced.PitchMm)} mm), mas o último G-code salvo, "
                + $"que guarda o .cor da marcação, é {designed.Label} com passo {F(designed.PitchMm)} mm. "
                + "Acerte os campos para o gabarito marcado e abra a foto de novo.");
        }

        // The plate is what says where to calibrate: without it there is no scale and no
        // centre, and the grid gets where it is printed instead of where it belongs.
        var alignment = TheoreticalOverlay.AlignByPlate(_checkPlate, _theoreticalDrawing)
            ?? throw new InvalidOperationException(
                "As 4 bordas da placa não foram encontradas na foto: sem elas não há escala nem centro para corrigir. " +
                "A placa precisa aparecer inteira, com fundo em volta.");

        // If the operator declines either dialog, the method returns without a message and without
        // a result.
        if (!await ConfirmBaseCorrectionAsync()) return;

        var geometry = await ResolveMarkingGeometryAsync();
        if (geometry == null) return;

        var basePath = _session.BaseCorrectionPath;
        // A photo that already became the base .cor would, measured again on top of it,
        // apply the same correction twice.
        var usedScan = CalibratedCorInfo.TryRead(basePath, _session.BaseCorrectionSource);
        if (CalibratedCorInfo.ScanAlreadyUsed(usedScan, _checkMd5))
            throw new InvalidOperationException(
                "Esta foto já virou o .cor da marcação ("
                + _session.BaseCorrectionName + "): calcular de novo em cima "
                + "dela aplicaria a mesma correção duas vezes. Marque o gabarito com esse .cor "
                + "e abra a foto nova.");

        // Measured against the designed pattern, which the check above proved has the same rows,
        // columns and pitch as the one read.
        var measurement = TheoreticalOverlay.MeasureForCorrection(alignment, detection, designed);
        var errors = measurement.ShapeErrors;

        // A ring over 10 mm away is false-detected (a stain), it drags the whole scale down,
        // and then PASSES the global delta check — an absurd number inside the limit. So that
        // group is barred here; rings that only deviate from their neighbours may be
        // calculated anyway, once the operator confirms.
        var suspicious = ErrorOutliers.Find(errors);
        var barred = suspicious.Where(o => o.Absurd).ToList();
        var deviating = suspicious.Where(o => !o.Absurd).ToList();
        if (barred.Count > 0)
        {
            // A barred calculation still shows the error map, so the operator can see which rings
            // caused it.
            Errors = errors;
            ShowErrorMap = true;
            ResultSummary = CheckComputeSummary =
                $"Cálculo barrado: {barred.Count} anel(éis) com erro acima de {10d:0} mm — {Describe(barred, barred.Count)}. "
                + "Quase sempre é mancha tomada por anel: confira a foto (o desenho por cima mostra onde).";
            return;
        }

        if (deviating.Count > 0)
        {
            OutliersDialog.Message =
                $"{deviating.Count} anel(éis) destoam dos vizinhos: {Describe(deviating, deviating.Count)}.\n\n"
                + "Isso costuma ser mancha tomada por anel. Mas também acontece de verdade na borda de um gabarito maior que a área calibrada no .cor da marcação.\n\n"
                + "Se a foto está certa nesses pontos, gere assim mesmo.";
            if (await OutliersDialog.OpenAsync() != PopupDialogResult.Sim)
            {
                ResultSummary = CheckComputeSummary =
                    $"Cálculo cancelado: {deviating.Count} anel(éis) destoando dos vizinhos.";
                return;
            }
        }

        var baseFile = CorrectionFile.Load(basePath);
        // The solve reads with the template shift, while baseMapping, with zero shift, is where
        // the table is made to land.
        var mapping = geometry.ToMapping(baseFile.BitsPerMm) with
        {
            TemplateShiftXMm = _session.TemplateShiftXMm,
            TemplateShiftYMm = _session.TemplateShiftYMm,
        };
        // The same mapping without the template shift: the target the solve lands the table on.
        var baseMapping = mapping with { TemplateShiftXMm = 0d, TemplateShiftYMm = 0d };
        var result = CorrectionSolver.Solve(
            baseFile, mapping, errors, Gain,
            outsideGrid: ExtendOutsideGrid ? OutsideGridMode.Proportional : OutsideGridMode.Fade,
            plate: measurement.Landing,
            plateTarget: baseMapping);

        // The table's largest change, converted to mm, e.g. 500 bits at 50 bits/mm → 10 mm.
        var maxAdjustMm = result.MaxDeltaBits / baseFile.BitsPerMm;
        // The safety check is the table's own adjustment — what the laser and the motor
        // move to follow the grid. 10 mm is the ceiling; at 200 mm of travel that is 5% of
        // the scale, beyond anything the method is built to produce.
        var maxLimitMm = 10d * Math.Max(1d, Gain)
            + result.MaxPlateShiftMm;
        if (maxAdjustMm > maxLimitMm)
        {
            Errors = errors;
            ShowErrorMap = true;
            ResultSummary = CheckComputeSummary =
                $"Cálculo barrado: o maior ajuste na tabela seria {F3(maxAdjustMm)} mm, acima do limite de {F3(maxLimitMm)} mm. Confira a foto e o contorno da placa.";
            return;
        }

        // Only after every gate passes: a rejected calculation must not overwrite the answer
        // the .cor is still saved as.
        _result = result;
        _resultContext = (geometry, measurement.Rings, measurement.LooksLikeAPhoto);
        _resultExtendedOutside = ExtendOutsideGrid;
        // This result is centred on the plate, not taken from a plate-alignment fit. So the
        // companion record gets null plate offsets and rotation, and PlateAlignmentApplied false.
        _resultPlate = (null, false);
        _resultCenteredOnPlate = true;
        _resultOverlay = null;
        _resultOverlayOnPlate = false;
        // The photo's MD5 goes into the record, so a later run with this .cor as base can refuse
        // the same photo through ScanAlreadyUsed.
        _resultScanMd5 = _checkMd5;
        Errors = errors;
        HasResult = true;
        ShowErrorMap = true;
        ResultSummary = CheckComputeSummary = DescribeCheckCorrection(
            measurement, result, (_session.TemplateShiftXMm, _session.TemplateShiftYMm), maxAdjustMm,
            ToleranceMm > 0 ? ToleranceMm : 0.05,
            _session.BasePlateAligned, deviating.Count);
    }

    internal static string DescribeCheckCorrection(
        PlateCorrectionMeasurement measurement, CorrectionSolveResult result,
        (double X, double Y) templateShift, double maxAdjustMm, double toleranceMm,
        bool baseWasPlateAligned, int deviating)
    {
        // Where the machine's (0,0) lands: the template's (0,0) sits templateShift away from
        // the centre, so the landed point is where the measurement puts -templateShift.
        var (landedX, landedY) = measurement.Landing.Land(-templateShift.X, -templateShift.Y);
        var rotDeg = measurement.Landing.RotationRad * 180 / Math.PI;
        // Below 0.005° it is reported as no rotation. A positive angle reads as anticlockwise.
        var rotDesc = Math.Abs(rotDeg) < 0.005
            ? "sem giro"
            : "girado " + F2(Math.Abs(rotDeg)) + "° " + (rotDeg > 0 ? "anti-horário" : "horário");
        // Each ring's error is measured as a Euclidean distance, e.g. dx 0.03 and dy 0.04 give
        // 0.05, which counts at a 0.05 mm tolerance.
        var withinTolerance = measurement.ShapeErrors.Present()
            .Select(e => Math.Sqrt(e.DX * e.DX + e.DY * e.DY))
            .Count(m => m <= toleranceMm);

        var text =
            $"Correção calculada pela placa: o (0,0) do G-code caiu em X {Signed(landedX)} / Y {Signed(landedY)} mm do centro da placa, {rotDesc}; "
            + $"erro de forma e escala RMS {F3(result.InputRmsMm)} mm, máximo {F3(result.InputMaxMm)} mm ({measurement.Rings} anéis, {withinTolerance} dentro da tolerância de {F3(toleranceMm)} mm). "
            + $"Maior ajuste na tabela: {result.MaxDeltaBits} bits ({F3(maxAdjustMm)} mm). "
            + "Ao salvar e carregar, o (0,0) do G-code passa a cair no centro da placa de calibração, alinhado às bordas dela, com a configuração da máquina como está (offset, Inverter XY): não mude depois.";
        if (baseWasPlateAligned)
        {
            text += " O .cor da marcação estava alinhado às cartelas; este passa a ser centrado na placa de calibração.";
        }
        if (deviating > 0)
            text = $"ATENÇÃO: {deviating} anel(éis) destoando dos vizinhos entraram no cálculo por escolha sua. " + text;
        // This warning is prepended last, so it comes before the deviating-rings warning.
        if (measurement.LooksLikeAPhoto)
        {
            text = "ATENÇÃO: a imagem tem perspectiva (" + F2(measurement.PerspectivePercent)
                 + "% de escala de um lado ao outro da placa), então parece foto de celular, não scanner de mesa. " +
                "A perspectiva é desfeita pelos cantos da placa, mas a distorção da lente não: ela entra no .cor como se fosse erro da galvo. " +
                "Para a correção final, use um scanner. " + text;
        }
        return text;
    }
}
