using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using Avalonia.Media;
using Avalonia.Threading;
using DorleLix.Modules.Shared.Components.Camera;
using DorleLix.Modules.Shared.Components.Camera.Modes;
using DorleLix.Services;
using DorleLix.Services.Jobs;
using DorleLix.Services.Print;
using DorleLix.Services.Processing;
using DorleLix.Models.Camera.Results;
using DorleLix.Models.Coordinates;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Components.CameraExecutionSettings;

/// <summary>
/// State for the camera placement settings panel. Every settable property goes through
/// RaiseAndSetIfChanged, so bound views are notified only when the new value differs from the
/// current one.
/// </summary>
public class CameraExecutionSettingsViewModel : ReactiveObject
{
    /// <summary>
    /// Every service reference is nullable, so any code that uses one has to allow for null.
    /// </summary>
    private readonly CameraModeManager? _modeManager;
    private readonly OperationExecutorService? _executorService;
    private readonly JobManagerService? _jobManager;
    private readonly IPrintJobManager? _printJobManager;
    private readonly IProcessingStore? _processingStore;
    private readonly ICameraService? _cameraService;
    private readonly TaskCoordinatorService? _taskCoordinator;
    private readonly LaserProcessingChangeService? _laserProcessingChange;
    private readonly IDetectionTriggerService? _detectionTrigger;

    // ── Cross-area: active task name ─────────────────────────────────────

    private string? _taskName;
    public string? TaskName
    {
        get => _taskName;
        set => this.RaiseAndSetIfChanged(ref _taskName, value);
    }

    // ── Object Rank tab ──────────────────────────────────────────────────

    private int _selectedObjectRank = 1;
    /// <summary>
    /// Starts at 1, which matches the first entry "Rank 1" in ObjectRankOptions. Nothing here
    /// limits it to 1–3 or ties it to a list index.
    /// </summary>
    public int SelectedObjectRank
    {
        get => _selectedObjectRank;
        set => this.RaiseAndSetIfChanged(ref _selectedObjectRank, value);
    }

    // ── Execution tab overlays ────────────────────────────────────────────

    // Which Execution tab is active — drives overlay visibility
    private int _selectedExecutionTabIndex;
    public int SelectedExecutionTabIndex
    {
        get => _selectedExecutionTabIndex;
        set => this.RaiseAndSetIfChanged(ref _selectedExecutionTabIndex, value);
    }

    // Magnitude correction for auto rotation — multiplied by raw τ before applying
    private double _autoRotationMagnitudeCorrection;
    /// <summary>
    /// The backing field defaults to 0, so this stays 0 until something assigns it.
    /// </summary>
    public double AutoRotationMagnitudeCorrection
    {
        get => _autoRotationMagnitudeCorrection;
        set => this.RaiseAndSetIfChanged(ref _autoRotationMagnitudeCorrection, value);
    }

    // Detection expansion margin in percent — 0 = raw bbox, e.g. 5 = 5% larger than bbox
    private double _detectionMarginPercent;
    public double DetectionMarginPercent
    {
        get => _detectionMarginPercent;
        set => this.RaiseAndSetIfChanged(ref _detectionMarginPercent, value);
    }

    // Auto-fill results (updated when detection completes)
    private double _autoPositionX;
    public double AutoPositionX
    {
        get => _autoPositionX;
        set => this.RaiseAndSetIfChanged(ref _autoPositionX, value);
    }

    private double _autoRotation;
    public double AutoRotation
    {
        get => _autoRotation;
        set => this.RaiseAndSetIfChanged(ref _autoRotation, value);
    }

    private double _autoPositionY;
    public double AutoPositionY
    {
        get => _autoPositionY;
        set => this.RaiseAndSetIfChanged(ref _autoPositionY, value);
    }

    private double _autoObjectWidthMm;
    public double AutoObjectWidthMm
    {
        get => _autoObjectWidthMm;
        set => this.RaiseAndSetIfChanged(ref _autoObjectWidthMm, value);
    }

    private double _autoObjectHeightMm;
    public double AutoObjectHeightMm
    {
        get => _autoObjectHeightMm;
        set => this.RaiseAndSetIfChanged(ref _autoObjectHeightMm, value);
    }

    // Applied auto values — set when user clicks "Apply Auto Calibration"
    // Used for "Auto applied X", "Rotation X°", "Auto applied Y" labels
    private double _appliedX;
    public double AppliedX
    {
        get => _appliedX;
        set => this.RaiseAndSetIfChanged(ref _appliedX, value);
    }

    private double _appliedRotation;
    public double AppliedRotation
    {
        get => _appliedRotation;
        set => this.RaiseAndSetIfChanged(ref _appliedRotation, value);
    }

    private double _appliedY;
    public double AppliedY
    {
        get => _appliedY;
        set => this.RaiseAndSetIfChanged(ref _appliedY, value);
    }

    // Scale percent derived from reference length vs detected bbox — read-only display
    private double _appliedScalePercent;

    // The frame used for auto-apply — stored so click origin can be recalculated when rotation changes
    private TaskCoordinatorService.TaskEditSnapshot? _appliedSnapshot;
    // Auto rotation apply direction — +1 = +angle, -1 = -angle
    private int _autoRotationDirection = 1;
    /// <summary>
    /// The setter is private, so views can only display this value. Only this class can change it.
    /// </summary>
    public double AppliedScalePercent
    {
        get => _appliedScalePercent;
        private set => this.RaiseAndSetIfChanged(ref _appliedScalePercent, value);
    }

    /// <summary>
    /// The property is get-only, so bindings always hold this same collection instance with its
    /// three entries.
    /// </summary>
    public ObservableCollection<string> ObjectRankOptions { get; } = new()
        { "Rank 1", "Rank 2", "Rank 3" };

    private bool _applyAutoRotation;
    public bool ApplyAutoRotation
    {
        get => _applyAutoRotation;
        set => this.RaiseAndSetIfChanged(ref _applyAutoRotation, value);
    }

    // list of reference strings for ComboBox
    private readonly List<string> _rotationReferenceOptionsList =
        new() { "Decimal 1", "Decimal 2", "Decimal 3" };
    /// <summary>
    /// These entries are display labels. SelectedRotationReference holds a bare digit and defaults
    /// to "1", not to any of these strings, so the two must be mapped to each other rather than
    /// bound directly.
    /// </summary>
    public IReadOnlyList<string> RotationReferenceOptions => _rotationReferenceOptionsList;

    // stores decimal string like "1" or "2" or "3"
    private string _selectedRotationReference = "1";
    public string SelectedRotationReference
    {
        get => _selectedRotationReference;
        set => this.RaiseAndSetIfChanged(ref _selectedRotationReference, value);
    }

    // ── Temp nudge accumulators ───────────────────────────────────────────

    // Accumulated nudge delta (m) before Apply is clicked — reset on confirm
    private double _nudgeDeltaX;
    /// <summary>
    /// Uses the same units and the same reset rule as _nudgeDeltaX. Both deltas are kept separately
    /// from the Applied values until confirmed.
    /// </summary>
    private double _nudgeDeltaY;

    // Per-profile tolerance accumulator — indexed by profile enum int
    // Persists across jog moves, cleared on apply
    private readonly System.Collections.Generic.Dictionary<int, double> _nudgeAccumulator = new();

    // ── Manual placement fields ───────────────────────────────────────────

    private double? _manualX;
    /// <summary>
    /// The manual values are nullable, so an empty field (null) is distinct from an entered 0.
    /// </summary>
    public double? ManualX { get => _manualX; set => this.RaiseAndSetIfChanged(ref _manualX, value); }

    private double? _manualAngle;
    public double? ManualAngle { get => _manualAngle; set => this.RaiseAndSetIfChanged(ref _manualAngle, value); }

    private double? _manualY;
    public double? ManualY { get => _manualY; set => this.RaiseAndSetIfChanged(ref _manualY, value); }

    // ── Manual jog commands ───────────────────────────────────────────────

    public ReactiveCommand<Unit, Unit> MoveUpCommand { get; }
    /// <summary>
    /// These commands are get-only, so each is assigned once at construction and bindings always
    /// see the same instance.
    /// </summary>
    public ReactiveCommand<Unit, Unit> MoveLeftCommand { get; }
    public ReactiveCommand<Unit, Unit> MoveRightCommand { get; }
    public ReactiveCommand<Unit, Unit> MoveDownCommand { get; }
    public ReactiveCommand<Unit, Unit> RotateCCWCommand { get; }
    public ReactiveCommand<Unit, Unit> RotateCWCommand { get; }
    public ReactiveCommand<Unit, Unit> ScaleOutCommand { get; }
    public ReactiveCommand<Unit, Unit> ScaleInCommand { get; }
}
