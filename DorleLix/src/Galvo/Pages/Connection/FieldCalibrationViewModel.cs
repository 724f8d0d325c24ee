/*
 * Holds the state of the wizard's field-correction step in one part of a partial view model.
 * Private fields carry work between steps: the session, the scan detection, the solved correction
 * and the plate alignment, plus a parallel set for a check photo. [Reactive] properties expose run
 * settings, scan and caliper measurements, plate-check values and overlay options to the view. The
 * readonly dependencies, the get-only dialogs, the collections and the commands can only be
 * assigned during construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using DorleLix.Modules.Galvo.Calibration;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Galvo.Pages.Connection;

/// <summary>
/// The "Correção de campo" step of the wizard: imprimir o gabarito → fotografar o plano
/// após o jato → achar as marcas → gerar a correção.
/// </summary>
public sealed partial class FieldCalibrationViewModel : ViewModelBase
{
    private readonly IFieldCalibrationFilePicker _files;
    /// <summary>
    /// Because this is a delegate rather than a stored value, each call can return the context as
    /// it is at that moment.
    /// </summary>
    private readonly Func<FieldCalibrationContext> _context;
    /// <summary>
    /// Takes a string and returns a Task, so callers await it rather than block.
    /// </summary>
    private readonly Func<string, Task> _applyCorrectionFile;
    private readonly string _sessionDirectory;
    private FieldCalibrationSession? _session;
    private ScanDetection? _detection;
    private CorrectionSolveResult? _result;
    /// Machine + the values whose difference marks the result stale.
    private (MachineGeometry Machine, int Size, bool Extend) _resultContext;

    /// <summary>
    /// Public const values are compiled into any caller that uses them, so changing them needs
    /// those callers rebuilt.
    /// </summary>
    public const double DefaultPlateWidthMm = 220d;
    public const double DefaultPlateHeightMm = 202d;

    private PlateAlignmentResult? _plate;

    /// <summary>
    /// Millimetre tolerance. These internal thresholds can be read by any type in the same
    /// assembly.
    /// </summary>
    internal const double WorkAreaToleranceMm = 0.5;

    [Reactive] public bool ExtendOutsideGrid { get; set; }

    private string? _plateMarksNote;

    internal const double MaxScannerScaleDeviation = 0.03;
    internal const double CaliperReadingMm = 0.05;
    internal const double PlateToleranceMm = 0.5;
    internal const double MaxReferenceDisagreement = 0.003;
    internal const double MaxScanScaleDeviation = 0.05;

    /// <summary>
    /// These fields describe the solved result and are kept apart from the live settings they were
    /// produced from.
    /// </summary>
    bool _resultExtendedOutside, _resultCenteredOnPlate;
    (ProductionPlateFit Fit, bool OnPlate) _resultPlate;
    /// <summary>
    /// The tuple elements have no names, so every reader depends on their order: two ints, then two
    /// doubles.
    /// </summary>
    IReadOnlyList<(int, int, double, double)>? _resultOverlay;
    bool _resultOverlayOnPlate;
    string? _plateBorderPath;
    TheoreticalDrawing? _plateBorder;
    /// <summary>
    /// The byte array holds no dimensions of its own, so the two ints must be kept in step with it.
    /// </summary>
    byte[]? _scanGray;
    int _scanGrayWidth, _scanGrayHeight;
    CalibrationPattern? _scanPattern;
    /// <summary>
    /// Two separate hashes are kept, so the current scan's value and the one stored with the result
    /// can differ.
    /// </summary>
    string? _scanMd5, _resultScanMd5;

    /// <summary>
    /// Check-photo state mirrors the scan fields above but is held separately, so checking does not
    /// overwrite the main scan.
    /// </summary>
    TheoreticalDrawing? _theoreticalDrawing;
    ScanDetection? _checkDetection;
    PlateAlignmentResult? _checkPlate;
    CalibrationPattern? _checkPattern;
    CheckAlignment? _checkAlignment;
    ScanDetection? _checkEffective;
    /// <summary>
    /// Counts problems found when assigning marks in the check photo.
    /// </summary>
    int _checkAssignmentProblems;
    string? _checkMd5;

    /// <summary>
    /// Each dialog is created once and stays the same instance for the view model's lifetime, so
    /// bindings to it never need refreshing.
    /// </summary>
    public PopupDialogViewModel BaseMismatchDialog { get; } = new();
    public PopupDialogViewModel UnconfirmedBaseDialog { get; } = new();
    public PopupDialogViewModel OutliersDialog { get; } = new();
    public PopupDialogViewModel GeometryMismatchDialog { get; } = new();
    public PopupDialogViewModel ErrorDialog { get; } = new();

    // ---- Run state ---------------------------------------------------------

    [Reactive] public int GridSize { get; set; }
    [Reactive] public int GridRows { get; set; }
    [Reactive] public double PitchMm { get; set; }
    [Reactive] public double MarkRadiusMm { get; set; }
    [Reactive] public double PowerPercent { get; set; }
    [Reactive] public double SpeedMmPerSecond { get; set; }

    [Reactive] public string? TemplateSummary { get; private set; }
    [Reactive] public string? BaseCorrectionText { get; private set; }
    [Reactive] public Bitmap? ScanBitmap { get; private set; }
    [Reactive] public double ScanWidth { get; private set; }
    [Reactive] public double ScanHeight { get; private set; }
    [Reactive] public double MmPerPx { get; private set; }
    [Reactive] public double ScanWidthMm { get; private set; }
    [Reactive] public double ScanHeightMm { get; private set; }
    /// <summary>
    /// Starts with an instruction so the view shows text before any photo is loaded.
    /// </summary>
    [Reactive] public string ScanSummary { get; private set; } = "Fotografe o plano após o jato.";
    [Reactive] public bool IsDetecting { get; private set; }
    /// <summary>
    /// The collection itself never changes, only its contents, so the view binds to it once.
    /// </summary>
    public ObservableCollection<ScanMarkItem> Marks { get; } = [];

    // ---- Plate check (cartography overlay + residual table) ----------------

    [Reactive] public IReadOnlyList<PlateInfoRow>? PlateRows { get; private set; }
    [Reactive] public bool HasPlatePanel { get; private set; }
    public ObservableCollection<PlateEdgeLine> PlateEdges { get; } = [];
    [Reactive] public double PlateWidthMm { get; set; }
    [Reactive] public double PlateHeightMm { get; set; }
    [Reactive] public bool IsPlateStale { get; private set; }
    [Reactive] public bool IsPlateBusy { get; private set; }
    /// <summary>
    /// Get-only with no initializer, so it must be assigned in a constructor.
    /// </summary>
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RecalculatePlateCommand { get; }

    // §6.6 — measuring marks on the photo + the caliper.
    [Reactive] public ScanMarkItem? SelectedMark { get; private set; }
    [Reactive] public string? SelectedMarkText { get; private set; }
    [Reactive] public double? TopMm { get; set; }
    [Reactive] public double? RightMm { get; set; }
    [Reactive] public double? BottomMm { get; set; }
    [Reactive] public double? LeftMm { get; set; }
    [Reactive] public double? DiagonalTlBrMm { get; set; }
    [Reactive] public double? DiagonalTrBlMm { get; set; }
    [Reactive] public double? ScannerDpi { get; set; }
    [Reactive] public string? ScanMeasureNote { get; private set; }
    [Reactive] public double? CaliperXMm { get; set; }
    [Reactive] public double? CaliperYMm { get; set; }
    [Reactive] public string? CaliperHintText { get; private set; }
    [Reactive] public string? ExpectedSidesText { get; private set; }

    /// <summary>
    /// Starts at 1.0.
    /// </summary>
    [Reactive] public double Gain { get; set; } = 1.0;

    [Reactive] public bool AlignToProductionPlate { get; set; }

    [Reactive] public string? OverlayNote { get; private set; }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SaveOverlayCommand { get; }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> MeasureCrossesCommand { get; }

    /// <summary>The bundled plate border, found under the application's
    /// calibration reference directory.</summary>
    public static string BundledPlateBorderPath => Path.Combine(
        AppContext.BaseDirectory,
        "Modules", "Galvo", "Calibration", "Reference", "AM12226-borda.svg");

    /// <summary>
    /// No initializer, so these lists are set during construction.
    /// </summary>
    public IReadOnlyList<string> CheckColorNames { get; }
    public IReadOnlyList<string> CheckAlignModeNames { get; }

    [Reactive] public string? TheoreticalDrawingText { get; private set; }

    [Reactive] public Bitmap? CheckBitmap { get; private set; }
    [Reactive] public double CheckWidth { get; private set; }
    [Reactive] public double CheckHeight { get; private set; }
    [Reactive] public double CheckMmPerPx { get; private set; }
    [Reactive] public double CheckWidthMm { get; private set; }
    [Reactive] public double CheckHeightMm { get; private set; }
    [Reactive] public bool IsCheckDetecting { get; private set; }
    [Reactive] public string? CheckSummary { get; private set; }
    [Reactive] public string? CheckResidualText { get; private set; }
    /// <summary>
    /// Each inner list is one polyline of view points, so the overlay can hold several separate
    /// lines.
    /// </summary>
    [Reactive] public IReadOnlyList<IReadOnlyList<Avalonia.Point>>? CheckOverlayLines { get; private set; }
    [Reactive] public bool ShowCheckPhoto { get; set; }
    /// <summary>
    /// Unless set during construction, both opacities start at the double default of 0.
    /// </summary>
    [Reactive] public double CheckPhotoOpacity { get; set; }
    [Reactive] public double CheckDrawingOpacity { get; set; }
}
