/*
 * Builds the field-calibration page state from the session saved in the given directory, then
 * wires ReactiveUI subscriptions so edits to the template, plate, alignment and check-adjust
 * properties refresh summaries, save the session or redraw the check overlay. It creates the
 * commands for the four stages, each enabled by an observable built from detection flags, the
 * selected mark, the loaded bitmaps or the presence of a result. The template summary and the
 * base-correction description are rebuilt by the helper methods at the end, from the current
 * properties and the session.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using DorleLix.Modules.Galvo.Calibration;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;

namespace DorleLix.Modules.Galvo.Pages.Connection;

public sealed partial class FieldCalibrationViewModel
{
    public FieldCalibrationViewModel(
        IFieldCalibrationFilePicker files,
        Func<Connection.FieldCalibrationContext> context,
        Func<string, Task> applyCorrectionFile,
        string sessionDirectory)
    {
        _files = files;
        _context = context;
        _applyCorrectionFile = applyCorrectionFile;
        _sessionDirectory = sessionDirectory;
        // The session must be loaded before any property is seeded, because every following
        // assignment reads from it.
        _session = FieldCalibrationSession.Load(sessionDirectory);

        // ----- Etapa 1: gabarito ---------------------------------------------

        GridSize = _session.GridSize;
        // A session without a row count yields a square grid, with as many rows as columns.
        GridRows = _session.GridRows ?? _session.GridSize;
        PitchMm = _session.PitchMm;
        MarkRadiusMm = _session.MarkRadiusMm;
        PowerPercent = _session.PowerPercent;
        SpeedMmPerSecond = _session.SpeedMmPerSecond;
        AlignToProductionPlate = _session.AlignToProductionPlate;
        PlateWidthMm = DefaultPlateWidthMm;
        PlateHeightMm = DefaultPlateHeightMm;
        RefreshBaseCorrectionText();

        // WhenAnyValue emits the current value on subscription, so Skip(1) keeps construction from
        // saving the session; later toggles are written to disk at once. A computed result is
        // discarded because it was made under the old alignment choice.
        this.WhenAnyValue(x => x.AlignToProductionPlate).Skip(1).Subscribe(align =>
        {
            _session.AlignToProductionPlate = align;
            _session.Save(_sessionDirectory);
            if (HasResult)
            {
                ClearResult();
                ResultSummary = "Opção de alinhamento mudou: calcule de novo.";
            }
        });

        // There is no Skip here, so the summary texts are also filled in once during construction,
        // after the seeding above.
        this.WhenAnyValue(x => x.GridSize, x => x.GridRows, x => x.PitchMm, x => x.MarkRadiusMm).Subscribe(_ =>
        {
            RefreshTemplateSummary();
        });
        this.WhenAnyValue(x => x.PlateWidthMm, x => x.PlateHeightMm).Subscribe(_ => RefreshPlateRows());

        // Used as the canExecute observable of the scan commands, so opening a scan and computing
        // are both disabled while a detection runs.
        var notDetecting = this.WhenAnyValue(x => x.IsDetecting).Select(b => !b);

        SaveTemplateCommand = ReactiveCommand.CreateFromTask(() => Guard(SaveTemplateAsync));
        SaveTemplateSvgCommand = ReactiveCommand.CreateFromTask(() => Guard(SaveTemplateSvgAsync));
        RestoreTemplateDefaultsCommand = ReactiveCommand.Create(RestoreTemplateDefaults);

        // ----- Etapa 2: scan revelado ----------------------------------------

        OpenScanCommand = ReactiveCommand.CreateFromTask(() => Guard(OpenScanImageAsync), notDetecting);
        ComputeCommand = ReactiveCommand.CreateFromTask(() => Guard(ComputeAsync), notDetecting);

        // WhenAnyValue de uma propriedade do objeto selecionado: o seletor de
        // excluída só habilita/desabilita cada comando às alterações daquela marca.
        IObservable<bool> WhenSelected(Func<ScanMarkItem, bool> predicate) =>
            this.WhenAnyValue(x => x.SelectedMark)
                .Select(mark => mark is null
                    ? Observable.Return(false)
                    : mark.WhenAnyValue(m => m.IsExcluded, m => m.IsAdjusted, m => m.IsFound, (_, _, _) => predicate(mark)))
                .Switch();

        // WhenSelected follows the selected mark and, through Switch, drops the subscription to
        // the previous mark. A null selection gives false, so each mark command starts disabled.
        // Include is enabled for unusable marks, Exclude for marks not yet excluded, and Reset
        // only for modified ones.
        IncludeMarkCommand = ReactiveCommand.Create(
            () => EditSelected(m => m.Include()), WhenSelected(m => !m.IsUsable));
        ExcludeMarkCommand = ReactiveCommand.Create(
            () => EditSelected(m => m.Exclude()), WhenSelected(m => !m.IsExcluded));
        ResetMarkCommand = ReactiveCommand.Create(
            () => EditSelected(m => m.Reset()), WhenSelected(m => m.IsModified));
        // Resetting all marks needs a loaded scan, tracked through ScanBitmap being non-null.
        ResetAllMarksCommand = ReactiveCommand.Create(
            ResetAllMarks, this.WhenAnyValue(x => x.ScanBitmap).Select(b => b is not null));

        // ----- Pontos do painel da placa (no scan) ---------------------------

        RecalculatePlateCommand = ReactiveCommand.CreateFromTask(
            () => Guard(RecalculatePlateAsync),
            this.WhenAnyValue(x => x.HasPlatePanel, x => x.IsDetecting, x => x.IsPlateBusy,
                (has, detecting, busy) => has && !detecting && !busy));
        // The synchronous MeasureFromScan is wrapped in a lambda that returns a completed task, so
        // it can go through Guard like the async actions.
        MeasureFromScanCommand = ReactiveCommand.CreateFromTask(
            () => Guard(() => { MeasureFromScan(); return Task.CompletedTask; }),
            this.WhenAnyValue(x => x.ScanBitmap).Select(b => b is not null));

        // ----- Etapa 3: calibração em si -------------------------------------

        var hasResult = this.WhenAnyValue(x => x.HasResult);
        // The two save commands differ only in the flag passed to SaveCorrectionAsync; true is the
        // apply variant below. Both stay disabled until HasResult is true.
        SaveCorrectionCommand = ReactiveCommand.CreateFromTask(
            () => Guard(() => SaveCorrectionAsync(false)), hasResult);
        SaveAndApplyCorrectionCommand = ReactiveCommand.CreateFromTask(
            () => Guard(() => SaveCorrectionAsync(true)), hasResult);
        SaveOverlayCommand = ReactiveCommand.CreateFromTask(
            () => Guard(SaveOverlayAsync), this.WhenAnyValue(x => x.ScanBitmap).Select(b => b is not null));
        // Measuring crosses needs a scan and no detection in progress.
        MeasureCrossesCommand = ReactiveCommand.CreateFromTask(
            () => Guard(MeasureCrossesAsync),
            this.WhenAnyValue(x => x.ScanBitmap, x => x.IsDetecting, (bitmap, detecting) => bitmap is not null && !detecting));

        // ----- Etapa 4: checagem (foto do campo + desenho teórico) -----------

        var notChecking = this.WhenAnyValue(x => x.IsCheckDetecting).Select(b => !b);
        // The check stage has its own busy flag, IsCheckDetecting, separate from the scan stage's
        // IsDetecting.
        OpenCheckPhotoCommand = ReactiveCommand.CreateFromTask(() => Guard(OpenCheckPhotoAsync), notChecking);

        // Same pattern as WhenSelected, but it follows SelectedCheckMark so the check-mark
        // commands react only to the check list.
        IObservable<bool> WhenCheckSelected(Func<ScanMarkItem, bool> predicate) =>
            this.WhenAnyValue(x => x.SelectedCheckMark)
                .Select(mark => mark is null
                    ? Observable.Return(false)
                    : mark.WhenAnyValue(m => m.IsExcluded, m => m.IsAdjusted, m => m.IsFound, (_, _, _) => predicate(mark)))
                .Switch();

        IncludeCheckMarkCommand = ReactiveCommand.Create(
            () => EditSelectedCheck(m => m.Include()), WhenCheckSelected(m => !m.IsUsable));
        ExcludeCheckMarkCommand = ReactiveCommand.Create(
            () => EditSelectedCheck(m => m.Exclude()), WhenCheckSelected(m => !m.IsExcluded));
        ResetCheckMarkCommand = ReactiveCommand.Create(
            () => EditSelectedCheck(m => m.Reset()), WhenCheckSelected(m => m.IsModified));
        ResetAllCheckMarksCommand = ReactiveCommand.Create(
            () =>
            {
                // CheckMarksChanged runs once after the whole loop instead of once per mark.
                foreach (var m in CheckMarks) m.Reset();
                CheckMarksChanged();
            },
            this.WhenAnyValue(x => x.CheckBitmap).Select(b => b is not null));

        // Computing from the check photo is blocked while either the check detection or the scan
        // detection is running.
        ComputeFromCheckCommand = ReactiveCommand.CreateFromTask(
            () => Guard(ComputeFromCheckAsync),
            this.WhenAnyValue(x => x.CheckBitmap, x => x.IsCheckDetecting, x => x.IsDetecting,
                (bitmap, checking, detecting) => bitmap is not null && !checking && !detecting));

        PickPlateBorderCommand = ReactiveCommand.CreateFromTask(() => Guard(PickPlateBorderAsync), notChecking);

        // Each of these assignments can fire the offset/rotation subscription below, which redraws
        // the check overlay.
        ResetCheckAdjustCommand = ReactiveCommand.Create(() =>
        {
            CheckOffsetXMm = 0;
            CheckOffsetYMm = 0;
            CheckRotationDeg = 0;
        });

        // The check's combos list the drawing colours and the CheckAlignMode values in order; the
        // photo and the drawing start shown whole.
        CheckColorNames = CheckColors.Select(c => c.Label).ToArray();
        CheckAlignModeNames = ["Pelas bordas da placa", "Pelos anéis"];
        ShowCheckPhoto = true;
        CheckPhotoOpacity = CheckDrawingOpacity = 1.0;

        // No Skip, so a colour is set at construction. The clamp keeps any index in range: for
        // example -1 maps to the first colour, and an index past the end maps to the last one.
        this.WhenAnyValue(x => x.CheckColorIndex).Subscribe(i =>
            CheckDrawingColor = CheckColors[Math.Clamp(i, 0, CheckColors.Count - 1)].Item2);
        // Skipping the initial emission avoids realigning the check when the view model is built.
        // Later mode changes realign it.
        this.WhenAnyValue(x => x.CheckAlignModeIndex).Skip(1).Subscribe(_ => RealignCheck());
        this.WhenAnyValue(x => x.CheckOffsetXMm, x => x.CheckOffsetYMm, x => x.CheckRotationDeg)
            .Skip(1).Subscribe(_ => RefreshCheckOverlay());
        this.WhenAnyValue(x => x.ToleranceMm).Skip(1).Subscribe(_ => RefreshCheckOverlay());
    }

    /// <summary>
    /// Rebuilt on every read, so validation and the summaries always see the latest grid, pitch and
    /// radius edits.
    /// </summary>
    private CalibrationPattern CurrentPattern =>
        new(GridSize, PitchMm, MarkRadiusMm,
            1.0, GridRows);

    /// <summary>
    /// GridRows is set equal to GridSize, so the defaults describe a square grid. Each assignment
    /// triggers the template-summary subscription.
    /// </summary>
    private void RestoreTemplateDefaults()
    {
        GridSize = 25;
        GridRows = 25;
        PitchMm = 7.5;
        MarkRadiusMm = 1.0;
        PowerPercent = 50;
        SpeedMmPerSecond = 50;
    }

    /// <summary>
    /// If Validate throws ArgumentException, its message replaces TemplateSummary.
    /// ExpectedSidesText and CaliperHintText then keep their previous values.
    /// </summary>
    private void RefreshTemplateSummary()
    {
        try
        {
            CalibrationPattern pattern = CurrentPattern;
            pattern.Validate();
            double workArea = _context().AreaSizeMm;

            // A work area of zero or less skips the warning. For example, with the larger span 180
            // mm and radius 1 mm, the template needs 182 mm, which warns against a 175 mm area.
            string fit = workArea > 0 && Math.Max(pattern.SpanXMm, pattern.SpanYMm) + 2.0 * pattern.MarkRadiusMm > workArea
                ? $" Atenção: passa da área de trabalho ({F(workArea)} mm)."
                : string.Empty;

            // Corner-to-corner distance by Pythagoras: spans of 180 × 180 mm give about 254.56 mm.
            string diagonal = F(Math.Sqrt(pattern.SpanXMm * pattern.SpanXMm + pattern.SpanYMm * pattern.SpanYMm));

            if (pattern.IsSquare)
            {
                TemplateSummary = $"{pattern.Label} marcas, {F(pattern.SpanMm)} mm de lado (centro a centro dos cantos).{fit}";
                ExpectedSidesText = $"Esperado: lados {F(pattern.SpanMm)} mm, diagonais {diagonal} mm.";
            }
            else
            {
                TemplateSummary = $"{pattern.Label} marcas (X × Y), {F(pattern.SpanXMm)} × {F(pattern.SpanYMm)} mm" +
                                  $" (centro a centro dos cantos).{fit}";
                ExpectedSidesText = $"Esperado: cima e baixo {F(pattern.SpanXMm)} mm, esquerda e direita {F(pattern.SpanYMm)} mm, diagonais {diagonal} mm.";
            }

            // The caliper hint is shown only when the pattern has both tick pairs; otherwise the
            // fallback text explains that they are absent.
            if (pattern.CaliperX is not null && pattern.CaliperY is not null)
            {
                CaliperHintText =
                    $"Traços do paquímetro: o par em pé (X) a {F(pattern.CaliperX.SpanMm)} mm e o par deitado (Y) a {F(pattern.CaliperY.SpanMm)} mm, nominal, ao lado do centro. " +
                    $"Meça da borda esquerda de um traço à borda esquerda do outro (assim a largura do traço não conta) e digite o que deu: vira a régua do scan, mais exata que o dpi e que a placa.";
            }
            else
            {
                CaliperHintText = "Este gabarito não tem os traços do paquímetro (vão menor que 60 mm ou passo pequeno demais para o anel).";
            }
        }
        catch (ArgumentException exception)
        {
            TemplateSummary = exception.Message;
        }
    }

    private void RefreshBaseCorrectionText()
    {
        string? path = _session.BaseCorrectionPath;
        // A recorded path whose file no longer exists is treated like no base at all.
        if (path is null || !File.Exists(path))
        {
            BaseCorrectionText = "Nenhum gabarito gerado ainda: o .cor carregado na máquina será guardado como base ao gerar.";
            return;
        }

        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        // The displayed name falls back from the stored name, to the file name of the source, to
        // the file name of the stored path.
        string source = _session.BaseCorrectionName ?? Path.GetFileName(_session.BaseCorrectionSource ?? path);
        // The field size is 65536 divided by bits per mm: 400 bits/mm gives 163.84 mm, printed as
        // "163,84" under pt-BR formatting.
        string bits = _session.BaseBitsPerMm is double bitsPerMm
            ? $", {bitsPerMm.ToString("0.###", culture)} bits/mm (campo de {(65536.0 / bitsPerMm).ToString("0.##", culture)} mm)"
            : string.Empty;
        string geometry = _session.Geometry is { } g ? " Configuração da marcação: " + g.Describe() + "." : string.Empty;
        // Template shift values are shown only when the base correction was already aligned to the
        // production plate.
        string align = _session.BasePlateAligned
            ? $" Esse .cor já está alinhado à placa de produção; o gabarito foi centrado na placa de calibração (centro em X {_session.TemplateShiftXMm.ToString("0.##", culture)} / Y {_session.TemplateShiftYMm.ToString("0.##", culture)} mm)."
            : string.Empty;
        BaseCorrectionText = $".cor da marcação: {source}{bits}, guardado em {_session.TemplateCreatedAt:dd/MM/yyyy HH:mm}.{geometry}{align}";
    }
}
