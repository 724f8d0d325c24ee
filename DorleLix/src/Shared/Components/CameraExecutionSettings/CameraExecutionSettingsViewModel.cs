/*
 * Picks one object from the camera's tracked-object stream, turns its centroid and angle into a
 * placement, and pushes that placement into the G-code transform; when no object drives placement,
 * the manual offsets are applied alone. The constructor wires nearly all behaviour as ReactiveUI
 * subscriptions, so changes to rank, camera state, manual values and rotation options flow through
 * throttled pipelines into PushDetectionSettings, ApplyCurrentTransform and UpdateAppliedValues.
 * Template criteria supplied from outside are folded into the DetectionSettings sent to the camera
 * service, but only while the custom target option is selected. Conveyor tuning values are
 * mirrored into Globals.UserSettings, and EnablePersistence later connects the panel properties to
 * a caller-supplied save callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Avalonia;
using CameraDLL.Models;
using DorleLix.Modules.Shared.Features.Gcode;
using DorleLix.Modules.Shared.Services.Camera;
using DorleLix.Modules.Shared.Services.Conveyor;
using DorleLix.Modules.Shared.Services.FileTransformation;
using DorleLix.Modules.Shared.Utils;
using static DorleLix.Modules.Shared.Utils.SettingsManager;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;


namespace DorleLix.Modules.Shared.Components.CameraExecutionSettings;

public class CameraExecutionSettingsViewModel : ReactiveObject, IGCodePlacementHost
{
    /// <summary>
    /// SelectedObjectRank equal to this index means the "Nenhum" entry, which is always the first
    /// item that UpdateObjectRankOptions adds. In that state no tracked object drives placement,
    /// and MapUiRankToDetectionRank sends detection rank 0 to the camera.
    /// </summary>
    private const int NoTargetOptionIndex = 0;
    /// <summary>
    /// These labels are both the items in RotationReferenceOptions and the keys of two switches.
    /// PushDetectionSettings turns them into camera edge identifiers, and
    /// InitializeDetectionRotationSettings turns them back. Renaming one label means updating both
    /// switches and any saved SelectedRotationReference values, because EnablePersistence only
    /// restores a value that is still in the list.
    /// </summary>
    private const string RotationRefBottomEdge = "Aresta inferior";
    private const string RotationRefLongestBottomEdge = "Maior aresta inferior";
    private const string RotationRefShortestBottomEdge = "Menor aresta inferior";
    /// <summary>
    /// Holds the handle returned by RequestStream(StreamType.Detection) while the camera is active.
    /// The ??= in the IsCameraActive subscription keeps a second stream from being requested.
    /// Deactivating disposes the handle and sets it to null, so the next activation opens a fresh
    /// stream.
    /// </summary>
    private IDisposable? _detectionStream;
    /// <summary>
    /// When this is non-null, CustomTargetOptionIndex treats the last entry of ObjectRankOptions as
    /// the custom target. ProcessTrackingData then calls this selector with the area-sorted list
    /// instead of indexing by rank.
    /// </summary>
    private Func<IReadOnlyList<TrackedObject>, TrackedObject?>? _customTrackedObjectSelector;
    private string? _customTargetLabel;
    /// <summary>
    /// The template fields below are written together only by SetTemplateDetectionCriteria.
    /// PushDetectionSettings, BuildTemplateCriteria, HasValidTemplateCriteria and the conveyor
    /// accessors read them. They affect what is sent to the camera only while the custom target
    /// option is selected.
    /// </summary>
    private bool _templateDetectionEnabled;
    private double? _templateTargetWidthMm;
    private double? _templateTargetHeightMm;
    private float? _templateSimilarityThreshold;
    private string? _templateSelectionLabel;
    /// <summary>
    /// The string "none" is the sentinel for "no expected shape". SetTemplateDetectionCriteria maps
    /// a blank argument to it. The code compares against "none" and against "circle_hough" to
    /// decide whether Hough and shape fields are sent.
    /// </summary>
    private string? _templateExpectedShape = "none";
    private float? _templateShapeMatchThreshold;
    private bool _relaxDetectionForTuning;
    /// <summary>
    /// This is stored only when the caller's criteria report IsConfigured. A value that is not
    /// configured is kept as null, so later code checks only for null and Mode.
    /// </summary>
    private ObjectTemplateSizeCriteria? _templateSizeCriteria;
    private CameraDLL.Models.ShapeTemplate? _templateShapeTemplate;
    private int? _templateHoughCircleSensitivity;
    private CircleHoughOverrides? _templateHoughOverrides;
    private int? _templateExpectedAreaMinPx;
    private int? _templateExpectedAreaMaxPx;
    /// <summary>
    /// Set while InitializeDetectionRotationSettings copies values from the camera service.
    /// UpdateDetectionRotationSettings returns early while it is true, so settings being loaded are
    /// not pushed back to the service before every field has been read.
    /// </summary>
    private bool _isInitializingDetectionRotationSettings;
    /// <summary>
    /// Reset to false at the start of ApplyTrackingTransformationsCore. It becomes true only after
    /// FileTransform.Apply returns. Both TransformCurrentObjectAndGetGCodePath overloads read it to
    /// tell whether the output file reflects the object just processed.
    /// </summary>
    private bool _trackingTransformApplied;

    [Reactive] public bool IsCameraActive { get; set; }
    /// <summary>
    /// Setting this to false forces IsCameraActive off and switches SelectedExecutionTabIndex to 1.
    /// Setting it to true selects tab 0. The constructor subscription handles both cases.
    /// </summary>
    [Reactive] public bool IsCameraFeatureAvailable { get; set; } = true;
    [Reactive] public int SelectedExecutionTabIndex { get; set; }
    /// <summary>
    /// This is an index into ObjectRankOptions, not a detection rank. 0 is "Nenhum", 1 to
    /// MaxDetectedObjects is the nth-largest object, and the last index can be the custom target.
    /// MapUiRankToDetectionRank converts it to the zero-based rank the camera uses.
    /// </summary>
    [Reactive] public int SelectedObjectRank { get; set; } = 1;
    public ObservableCollection<string> ObjectRankOptions { get; } = new();
    /// <summary>
    /// Falls back to 5 when the service or its DetectionOptions is null. It sets how many "nº maior
    /// objeto" entries are built and the upper clamp for restored or adjusted ranks.
    /// </summary>
    private int MaxDetectedObjects => CameraService?.DetectionOptions?.MaxObjects ?? 5;
    private bool IsNoTargetSelected => SelectedObjectRank == NoTargetOptionIndex;
    /// <summary>
    /// True only while the camera is on and a real target option, ranked or custom, is selected.
    /// </summary>
    public bool PositionsMarkingByCamera => this.IsCameraActive && !IsNoTargetSelected;
    /// <summary>
    /// Example: with MaxObjects 5 and a selector set, the options are "Nenhum", five rank entries
    /// and the custom label, so this returns 6. Without a selector it returns null, and
    /// IsCustomTargetSelected is false.
    /// </summary>
    private int? CustomTargetOptionIndex => _customTrackedObjectSelector is null
        ? null
        : ObjectRankOptions.Count - 1;
    private bool IsCustomTargetSelected => CustomTargetOptionIndex is { } customIndex && SelectedObjectRank == customIndex;
    public IFileTransform? FileTransform { get; set; }
    public ICameraTrackingService? TrackingService { get; set; }
    public ICameraService? CameraService { get; set; }
    /// <summary>
    /// Raised by EnsureCalibrationBeforeCameraUse with a message for the user when the camera is
    /// switched on without calibration.
    /// </summary>
    public event Action<string>? CalibrationWarningToastRequested;
    

    /// <summary>
    /// The order matters here. Defaults are assigned first, then the services.
    /// UpdateObjectRankOptions runs after CameraService is set because MaxDetectedObjects reads it.
    /// Each WhenAnyValue subscription fires once with the current value as it is created. The
    /// commands stay null until SetupCommands runs last.
    /// </summary>
    public CameraExecutionSettingsViewModel(IFileTransform fileTransform, ICameraTrackingService trackingService, ICameraService cameraService)
    {
        this.Quantity = 1;
        // Conveyor settings come from user preferences;
        // changes are written back by the subscriptions below.
        this.SelectedConveyorSpeedHz = Globals.UserSettings.ConveyorSettings.SelectedConveyorSpeedHz;
        this.ConveyorInitialSettleDelayMs = Globals.UserSettings.ConveyorSettings.InitialSettleDelayMs;
        this.ConveyorStabilizationTimeoutMs = Globals.UserSettings.ConveyorSettings.StabilizationTimeoutMs;
        this.ConveyorStableFrameCount = Globals.UserSettings.ConveyorSettings.StableFrameCount;
        this.ConveyorMaxStableCentroidDriftPx = Globals.UserSettings.ConveyorSettings.MaxStableCentroidDriftPx;
        this.DetectionMarginPercent = Globals.UserSettings.ConveyorSettings.DetectionMarginPercent;
        this.ConveyorUncontrolled = Globals.UserSettings.ConveyorSettings.Uncontrolled;
        // The defaults below are overwritten by EnablePersistence when saved panel settings exist.
        // InitializeDetectionRotationSettings may also replace ApplyAutoRotation and
        // SelectedRotationReference with the camera service's values.
        this.UseTemplateForConveyor = true;
        this.ConveyorTemplateDisplayText = "Nenhum template selecionado.";
        this.UseCalibration = true;
        this.CameraOpacity = 0.7;
        this.ContourOpacity = 1.0;
        this.ApplyAutoRotation = true;
        this.SelectedRotationReference = RotationRefLongestBottomEdge;
        this.ConveyorStatusMessage = string.Empty;
        this.ConveyorProgressText = "Progresso: 0/0";
        this.ConveyorCurrentObjectText = "Objeto atual: -";
        this.ConveyorLastMarkedText = "Último gravado: Nenhum";
        this.ConveyorLastMarkDurationText = "Tempo da última gravação: -";
        this.ConveyorMarkedCountText = "0/0";
        this.ConveyorCurrentIdText = "-";
        this.ConveyorLastIdText = "-";
        // This reuses the shared static speed array. Entries are in ascending order, and
        // SelectedConveyorSpeedHz is loaded independently from user settings, so it need not match
        // one of them.
        ConveyorSpeedOptions = MotorSpeedValues;
        RotationReferenceOptions = new List<string> { RotationRefBottomEdge, RotationRefLongestBottomEdge, RotationRefShortestBottomEdge };
        // Zero offsets and a scale of 1.0 form the identity placement. AppliedScale starts at 1.0
        // so AppliedScalePercent shows 100 before the first UpdateAppliedValues run.
        ManualX = 0;
        ManualY = 0;
        ManualAngle = 0;
        ManualScale = 1.0;
        AppliedScale = 1.0;

        this.FileTransform = fileTransform;
        this.TrackingService = trackingService;
        this.CameraService = cameraService;

        // This must run after CameraService is assigned, so the rank list reflects the service's
        // MaxObjects rather than the fallback of 5.
        UpdateObjectRankOptions();
        if (cameraService is not null)
        {
            // Skip(1) drops the first notification so the option list just built is not rebuilt at
            // once. Later changes, for example to MaxObjects, rebuild the list and re-push
            // settings on the UI thread.
            cameraService.DetectionOptionsStream
                .Skip(1)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => OnDetectionOptionsChanged());
        }

        // Each of these write-backs fires once immediately with the value just loaded, which
        // stores the same value back. Later edits update Globals.UserSettings in memory. Saving to
        // disk happens through the requestSave callback given to EnablePersistence.
        this.WhenAnyValue(x => x.SelectedConveyorSpeedHz)
            .Subscribe(v => Globals.UserSettings.ConveyorSettings.SelectedConveyorSpeedHz = v);
        this.WhenAnyValue(x => x.ConveyorInitialSettleDelayMs)
            .Subscribe(v => Globals.UserSettings.ConveyorSettings.InitialSettleDelayMs = v);
        this.WhenAnyValue(x => x.ConveyorStabilizationTimeoutMs)
            .Subscribe(v => Globals.UserSettings.ConveyorSettings.StabilizationTimeoutMs = v);
        this.WhenAnyValue(x => x.ConveyorStableFrameCount)
            .Subscribe(v => Globals.UserSettings.ConveyorSettings.StableFrameCount = v);
        this.WhenAnyValue(x => x.ConveyorMaxStableCentroidDriftPx)
            .Subscribe(v => Globals.UserSettings.ConveyorSettings.MaxStableCentroidDriftPx = v);
        this.WhenAnyValue(x => x.DetectionMarginPercent)
            .Subscribe(v => Globals.UserSettings.ConveyorSettings.DetectionMarginPercent = v);
        this.WhenAnyValue(x => x.ConveyorUncontrolled)
            .Subscribe(v => Globals.UserSettings.ConveyorSettings.Uncontrolled = v);

        // DistinctUntilChanged stops repeated sets of the same value from switching the tab again.
        // The initial true value selects tab 0 during construction.
        this.WhenAnyValue(x => x.IsCameraFeatureAvailable)
            .DistinctUntilChanged()
            .Subscribe(available =>
            {
                if (!available)
                {
                    IsCameraActive = false;
                }
                SelectedExecutionTabIndex = available ? 0 : 1;
            });

        // CombineLatest re-emits the latest tracked list whenever the rank changes, so the
        // selection is recomputed without waiting for a new frame. The rank argument is discarded
        // because ProcessTrackingData reads SelectedObjectRank itself. Nothing is emitted until
        // the tracking stream has produced at least one list.
        trackingService.TrackedObjectsStream
            .CombineLatest(this.WhenAnyValue(x => x.SelectedObjectRank), 
                (trackedObjects, rank) => trackedObjects)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(trackedObjects =>
            {
                ProcessTrackingData(trackedObjects);
            });

        // The 100 ms throttle means quick changes push only the final rank to the camera. Choosing
        // "Nenhum" also clears the target and zeroes the automatic values. If the camera is on, it
        // re-applies the manual-only transform so the G-code leaves the last tracked pose.
        this.WhenAnyValue(x => x.SelectedObjectRank)
            .Throttle(TimeSpan.FromMilliseconds(100))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(rank =>
            {
                UpdateDetectionSelectedRank(rank);
                if (IsNoTargetSelected)
                {
                    LargestTrackedObject = null;
                    UpdateAutoDisplayValues();

                    if (IsCameraActive)
                    {
                        ApplyManualTransformations();
                    }
                }
            });

        // Runs on each false-to-true transition. If calibration is missing,
        // EnsureCalibrationBeforeCameraUse sets IsCameraActive back to false, and the subscription
        // below then releases the detection stream and pauses detection.
        this.WhenAnyValue(x => x.IsCameraActive)
            .DistinctUntilChanged()
            .Where(isCameraActive => isCameraActive)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => EnsureCalibrationBeforeCameraUse());

        // The initial false value also passes DistinctUntilChanged, so construction calls
        // PauseDetection, and the Dispose on a null stream does nothing. Exceptions from Resume
        // and Pause are swallowed, so the toggle itself always completes.
        this.WhenAnyValue(x => x.IsCameraActive)
            .DistinctUntilChanged()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(isCameraActive =>
            {
                if (CameraService is null)
                {
                    return;
                }

                if (isCameraActive)
                {
                    _detectionStream ??= CameraService.RequestStream(StreamType.Detection);
                }
                else
                {
                    _detectionStream?.Dispose();
                    _detectionStream = null;
                }

                try
                {
                    if (isCameraActive)
                    {
                        CameraService.ResumeDetection();
                    }
                    else
                    {
                        CameraService.PauseDetection();
                    }
                }
                catch (Exception)
                {
                }
            });

        // Either rotation setting changing, including the initial emission, pushes the full
        // DetectionSettings after 100 ms of quiet. During initialization the guard flag suppresses
        // the push.
        this.WhenAnyValue(
                x => x.ApplyAutoRotation,
                x => x.SelectedRotationReference)
            .Throttle(TimeSpan.FromMilliseconds(100))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => UpdateDetectionRotationSettings());

        // Skip(1) ignores the initial combined value produced at construction. The 300 ms throttle
        // means dragging a slider sends one settings update after the user stops.
        this.WhenAnyValue(
                x => x.ConveyorStableFrameCount,
                x => x.ConveyorMaxStableCentroidDriftPx,
                x => x.DetectionMarginPercent)
            .Skip(1)
            .Throttle(TimeSpan.FromMilliseconds(300))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ =>
            {
                try
                {
                    PushDetectionSettings(SelectedObjectRank);
                }
                catch (Exception)
                {
                }
            });

        // Manual edits and camera toggles end up in ApplyCurrentTransform after 300 ms without
        // changes. The initial emission also reaches it once after construction.
        this.WhenAnyValue(
                x => x.ManualX, 
                x => x.ManualY, 
                x => x.ManualAngle, 
                x => x.ManualScale,
                x => x.IsCameraActive)
            .Throttle(TimeSpan.FromMilliseconds(300))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => 
            {
                ApplyCurrentTransform();
            });
        
        // Every two seconds, while the camera is on with a target chosen and an object present,
        // the tracking transform is re-applied and a preview regeneration is requested. This keeps
        // the G-code following a moving object even when no property changes.
        Observable.Interval(TimeSpan.FromSeconds(2))
            .Where(_ => this.IsCameraActive)
            .Where(_ => !IsNoTargetSelected)
            .Where(_ => LargestTrackedObject != null)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ =>
            {
                DebugLog.WriteLine("[CÂMERA] Timer disparado - Atualizando preview");
                ProcessCameraUpdate();
            });

        // Select(_ => Unit.Default) flattens observables of different tuple types so they can be
        // merged. Any change to manual values, automatic pose, rotation correction or camera state
        // recomputes the display-only Applied values immediately, with no throttle.
        Observable.Merge(
                this.WhenAnyValue(x => x.IsCameraActive).Select(_ => Unit.Default),
                this.WhenAnyValue(
                    x => x.ManualX,
                    x => x.ManualY,
                    x => x.ManualAngle,
                    x => x.ManualScale
                ).Select(_ => Unit.Default),
                this.WhenAnyValue(
                    x => x.AutoPositionX,
                    x => x.AutoPositionY,
                    x => x.AutoRotation
                ).Select(_ => Unit.Default),
                this.WhenAnyValue(
                    x => x.AutoRotationMagnitudeCorrection,
                    x => x.ApplyAutoRotation
                ).Select(_ => Unit.Default)
            )
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => UpdateAppliedValues());
        
        // HasManualTransform is computed, not stored, so this subscription raises its change
        // notification whenever one of its inputs changes.
        this.WhenAnyValue(x => x.ManualX, x => x.ManualY, x => x.ManualAngle, x => x.ManualScale)
            .Subscribe(_ => 
            {
                this.RaisePropertyChanged(nameof(HasManualTransform));
            });
        
        // These run last because NormalizeManualValues adds more subscriptions, and
        // InitializeDetectionRotationSettings may change rank and rotation values that the
        // pipelines above already observe.
        NormalizeManualValues();
        InitializeDetectionRotationSettings();
        SetupCommands();
    }

    // ---- Persistence ----
    // Restores saved panel settings and re-saves them when a persisted
    // property changes. The tracking/calibration values are not persisted.
    private static readonly int[] MotorSpeedValues = { 400, 600, 800, 1000, 1300, 1500, 1800, 2100, 2500, 3000 };

    /// <summary>
    /// A change to any of these names copies the whole panel into the saved object through
    /// CapturePanelSettings and then calls requestSave.
    /// </summary>
    private static readonly HashSet<string> PersistedPanelProperties = new()
    {
        nameof(SelectedObjectRank),
        nameof(CameraOpacity),
        nameof(ContourOpacity),
        nameof(UseCalibration),
        nameof(ApplyAutoRotation),
        nameof(SelectedRotationReference),
        nameof(AutoRotationMagnitudeCorrection),
        nameof(ManualX),
        nameof(ManualY),
        nameof(ManualAngle),
        nameof(ManualScale),
        nameof(BeltActive),
        nameof(Quantity),
        nameof(ContinuousConveyor),
        nameof(MinWidthMm),
        nameof(MinHeightMm),
        nameof(UseTemplateForConveyor)
    };

    /// <summary>
    /// A change to these names only triggers requestSave. Their values already live in
    /// Globals.UserSettings through the constructor's write-back subscriptions.
    /// </summary>
    private static readonly HashSet<string> PersistedConveyorProperties = new()
    {
        nameof(SelectedConveyorSpeedHz),
        nameof(ConveyorInitialSettleDelayMs),
        nameof(ConveyorStabilizationTimeoutMs),
        nameof(ConveyorStableFrameCount),
        nameof(ConveyorMaxStableCentroidDriftPx),
        nameof(DetectionMarginPercent),
        nameof(ConveyorUncontrolled)
    };

    /// <summary>
    /// Restoring happens before subscribing to Changed, so the restored values do not each cause a
    /// save. Quantity is raised to at least 1, so a saved 0 becomes 1. A SelectedRotationReference
    /// that is not in the list is ignored, and the current reference is kept.
    /// </summary>
    public void EnablePersistence(ExecutionPanelSettings saved, Action requestSave)
    {
        // Restore saved values.
        CameraOpacity = saved.CameraOpacity;
        ContourOpacity = saved.ContourOpacity;
        UseCalibration = saved.UseCalibration;
        ApplyAutoRotation = saved.ApplyAutoRotation;
        if (RotationReferenceOptions.Contains(saved.SelectedRotationReference))
        {
            SelectedRotationReference = saved.SelectedRotationReference;
        }
        AutoRotationMagnitudeCorrection = saved.AutoRotationMagnitudeCorrection;
        ManualX = saved.ManualX;
        ManualY = saved.ManualY;
        ManualAngle = saved.ManualAngle;
        ManualScale = saved.ManualScale;
        BeltActive = saved.BeltActive;
        Quantity = Math.Max(1, saved.Quantity);
        ContinuousConveyor = saved.ContinuousConveyor;
        MinWidthMm = saved.MinWidthMm;
        MinHeightMm = saved.MinHeightMm;
        UseTemplateForConveyor = saved.UseTemplateForConveyor;
        // A custom (template) rank shifts the option indices; it is not
        // restored from a raw index.
        if (!IsCustomTargetSelected)
        {
            // Example: a saved rank of 9 with MaxObjects 5 becomes 5. A saved 0 stays on "Nenhum".
            // The clamp can never land on the custom slot, which always sits above
            // MaxDetectedObjects.
            SelectedObjectRank = Math.Clamp(saved.SelectedObjectRank, 0, MaxDetectedObjects);
        }

        // Every matching property change calls requestSave. Only panel properties refresh the
        // saved object first, because the conveyor values are stored elsewhere.
        this.Changed
            .Where(e => e.PropertyName != null
                        && (PersistedPanelProperties.Contains(e.PropertyName)
                            || PersistedConveyorProperties.Contains(e.PropertyName)))
            .Subscribe(e =>
            {
                if (PersistedPanelProperties.Contains(e.PropertyName!))
                {
                    CapturePanelSettings(saved);
                }
                requestSave();
            });
    }

    /// <summary>
    /// Writes into the same ExecutionPanelSettings instance that EnablePersistence received. While
    /// the custom option is selected the rank is left untouched, so the last built-in rank remains
    /// the saved one.
    /// </summary>
    private void CapturePanelSettings(ExecutionPanelSettings saved)
    {
        if (!IsCustomTargetSelected)
        {
            saved.SelectedObjectRank = SelectedObjectRank;
        }
        saved.CameraOpacity = CameraOpacity;
        saved.ContourOpacity = ContourOpacity;
        saved.UseCalibration = UseCalibration;
        saved.ApplyAutoRotation = ApplyAutoRotation;
        saved.SelectedRotationReference = SelectedRotationReference;
        saved.AutoRotationMagnitudeCorrection = AutoRotationMagnitudeCorrection;
        saved.ManualX = ManualX;
        saved.ManualY = ManualY;
        saved.ManualAngle = ManualAngle;
        saved.ManualScale = ManualScale;
        saved.BeltActive = BeltActive;
        saved.Quantity = Quantity;
        saved.ContinuousConveyor = ContinuousConveyor;
        saved.MinWidthMm = MinWidthMm;
        saved.MinHeightMm = MinHeightMm;
        saved.UseTemplateForConveyor = UseTemplateForConveyor;
    }

    /// <summary>
    /// Reads the service's current settings into the panel. SelectedRank is zero-based, so it is
    /// shifted by one into a UI index. Example: SelectedRank 2 becomes 3, and a null rank becomes
    /// 1, the largest object. Any exception is swallowed. The current state is then pushed
    /// unconditionally once the guard flag is cleared.
    /// </summary>
    private void InitializeDetectionRotationSettings()
    {
        try
        {
            _isInitializingDetectionRotationSettings = true;
            var options = CameraService?.GetDetectionSettings();
            if (options is not null)
            {
                ApplyAutoRotation = options.AutoRotationEnabled ?? true;
                SelectedObjectRank = Math.Clamp((options.SelectedRank ?? 0) + 1, 0, ObjectRankOptions.Count - 1);
                // An unknown or null edge identifier falls back to the longest bottom edge, which
                // is the same default PushDetectionSettings sends.
                SelectedRotationReference = options.RotationReferenceEdge switch
                {
                    "bottom_edge" => RotationRefBottomEdge,
                    "shortest_bottom_edge" => RotationRefShortestBottomEdge,
                    _ => RotationRefLongestBottomEdge
                };
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            _isInitializingDetectionRotationSettings = false;
        }

        UpdateDetectionRotationSettings();
    }

    [Reactive] public IReadOnlyList<TrackedObject>? TrackedObjects { get; private set; }
    [Reactive] public TrackedObject? LargestTrackedObject { get; private set; }
    [Reactive] public bool BeltActive { get; set; }
    [Reactive] public int Quantity { get; set; }
    [Reactive] public bool ContinuousConveyor { get; set; }
    /// <summary>
    /// Null means continuous operation with no quantity limit. Otherwise the value is at least 1,
    /// so a Quantity of 0 runs one object.
    /// </summary>
    public int? ConveyorQuantityToRun => ContinuousConveyor ? null : Math.Max(1, Quantity);
    [Reactive] public double MinWidthMm { get; set; }
    [Reactive] public double MinHeightMm { get; set; }
    [Reactive] public int SelectedConveyorSpeedHz { get; set; }
    [Reactive] public int ConveyorInitialSettleDelayMs { get; set; }
    [Reactive] public int ConveyorStabilizationTimeoutMs { get; set; }
    [Reactive] public int ConveyorStableFrameCount { get; set; }
    [Reactive] public double ConveyorMaxStableCentroidDriftPx { get; set; }
    [Reactive] public double DetectionMarginPercent { get; set; }
    [Reactive] public bool ConveyorUncontrolled { get; set; }
    [Reactive] public bool UseTemplateForConveyor { get; set; }
    /// <summary>
    /// Kept in step with HasValidTemplateCriteria by UpdateConveyorTemplateState, which runs on
    /// every SetTemplateDetectionCriteria call.
    /// </summary>
    [Reactive] public bool HasTemplateCriteriaForConveyor { get; private set; }
    [Reactive] public string ConveyorTemplateDisplayText { get; private set; }
    [Reactive] public bool UseCalibration { get; set; }
    [Reactive] public double CameraOpacity { get; set; }
    [Reactive] public double ContourOpacity { get; set; }
    /// <summary>
    /// These are millimetres when calibration is enabled and the conversion succeeds, and pixels
    /// otherwise. UpdateAutoDisplayValues sets them, and all are zero when there is no target.
    /// </summary>
    [Reactive] public double AutoPositionX { get; private set; }
    [Reactive] public double AutoPositionY { get; private set; }
    [Reactive] public double AutoRotation { get; private set; }
    [Reactive] public double AutoObjectWidthMm { get; private set; }
    [Reactive] public double AutoObjectHeightMm { get; private set; }
    /// <summary>
    /// Added to the absolute value of the automatic angle, keeping its sign, by
    /// ApplyRotationMagnitudeCorrection. Both UpdateAppliedValues and
    /// ApplyTrackingTransformationsCore use it.
    /// </summary>
    [Reactive] public double AutoRotationMagnitudeCorrection { get; set; }
    [Reactive] public bool ApplyAutoRotation { get; set; }
    [Reactive] public string? SelectedRotationReference { get; set; }
    [Reactive] public string? ConveyorStatusMessage { get; set; }
    [Reactive] public string? ConveyorProgressText { get; set; }
    [Reactive] public string? ConveyorCurrentObjectText { get; set; }
    [Reactive] public string? ConveyorLastMarkedText { get; set; }
    [Reactive] public string? ConveyorLastMarkDurationText { get; set; }
    [Reactive] public string? ConveyorMarkedCountText { get; set; }
    [Reactive] public string? ConveyorCurrentIdText { get; set; }
    [Reactive] public string? ConveyorLastIdText { get; set; }
    [Reactive] public bool HasConveyorStatus { get; set; }
    public IReadOnlyList<int> ConveyorSpeedOptions { get; }

    /// <summary>
    /// Continuous runs show only the marked count, while limited runs show count/total. Missing IDs
    /// or duration show "-" or "Nenhum". HasConveyorStatus is set so the status area becomes
    /// visible.
    /// </summary>
    public void UpdateConveyorStatus(ConveyorStatusUpdate status)
    {
        ConveyorStatusMessage = status.Message;
        ConveyorProgressText = status.IsContinuous
            ? $"Marcados: {status.MarkedCount} (uso contínuo)"
            : $"Progresso: {status.MarkedCount}/{status.TotalQuantity}";
        ConveyorCurrentObjectText = status.CurrentObjectId.HasValue
            ? $"Objeto atual: ID {status.CurrentObjectId}"
            : "Objeto atual: -";
        ConveyorLastMarkedText = status.LastMarkedId.HasValue
            ? $"Último gravado: ID {status.LastMarkedId}"
            : "Último gravado: Nenhum";
        ConveyorLastMarkDurationText = status.LastMarkDuration.HasValue
            ? "Tempo da última gravação: " + Common.FormatMarkDuration(status.LastMarkDuration.Value)
            : "Tempo da última gravação: -";
        ConveyorMarkedCountText = status.IsContinuous
            ? $"{status.MarkedCount} (contínuo)"
            : $"{status.MarkedCount}/{status.TotalQuantity}";
        ConveyorCurrentIdText = status.CurrentObjectId.HasValue ? $"ID {status.CurrentObjectId}" : "-";
        ConveyorLastIdText = status.LastMarkedId.HasValue ? $"ID {status.LastMarkedId}" : "-";
        HasConveyorStatus = true;
    }

    /// <summary>
    /// Restores the same placeholder texts the constructor sets and hides the status area again.
    /// </summary>
    public void ResetConveyorStatus()
    {
        HasConveyorStatus = false;
        ConveyorStatusMessage = string.Empty;
        ConveyorProgressText = "Progresso: 0/0";
        ConveyorCurrentObjectText = "Objeto atual: -";
        ConveyorLastMarkedText = "Último gravado: Nenhum";
        ConveyorLastMarkDurationText = "Tempo da última gravação: -";
        ConveyorMarkedCountText = "0/0";
        ConveyorCurrentIdText = "-";
        ConveyorLastIdText = "-";
    }

    public IReadOnlyList<string> RotationReferenceOptions { get; }

    /// <summary>
    /// Nullable so an editor can be cleared. NormalizeManualValues replaces a null with 0, or 1.0
    /// for scale, and the code reads them through the *Value properties.
    /// </summary>
    [Reactive] public double? ManualX { get; set; }
    [Reactive] public double? ManualY { get; set; }
    [Reactive] public double? ManualAngle { get; set; }
    [Reactive] public double? ManualScale { get; set; }
    /// <summary>
    /// Display values only. UpdateAppliedValues fills them from the same pieces
    /// ApplyTrackingTransformationsCore combines: offsets and angles are summed, and only the
    /// manual scale is used.
    /// </summary>
    [Reactive] public double AppliedX { get; private set; }
    [Reactive] public double AppliedY { get; private set; }
    [Reactive] public double AppliedRotation { get; private set; }
    [Reactive] public double AppliedScale { get; private set; }

    /// <summary>
    /// The getter uses the clamped ManualScaleValue, so it never shows less than 1. The setter maps
    /// null to 100 and floors at 1. Example: 150 gives a ManualScale of 1.5, and 0.5 is raised to
    /// 1, giving 0.01.
    /// </summary>
    public double? ManualScalePercent
    {
        get => ManualScaleValue * 100.0;
        set
        {
            var scale = value ?? 100.0;
            if (scale < 1.0) scale = 1.0;
            ManualScale = scale / 100.0;
        }
    }

    public double AppliedScalePercent => AppliedScale * 100.0;
    /// <summary>
    /// The scale is compared with a tolerance of 0.0001, so rounding noise around 1.0 does not
    /// count as a manual transform.
    /// </summary>
    public bool HasManualTransform => ManualXValue != 0 || ManualYValue != 0 || 
                                      ManualAngleValue != 0 || Math.Abs(ManualScaleValue - 1.0) > 0.0001;
    /// <summary>
    /// False only when the camera is on, a target option is chosen and an object is currently
    /// tracked, which is when tracking owns the placement.
    /// </summary>
    public bool CanPlaceOnCanvas => !IsCameraActive || IsNoTargetSelected || LargestTrackedObject == null;

    // IGCodePlacementHost
    // When not manually tracking by camera, the placement below IS the G-code position
    // (manual transforms are committed to it). When manually tracking, the centralized
    // auto/manual transform applier overrides the G-code offset before every render.
    public GCodePlacement Placement
    {
        // The getter uses the normalized values. The setter writes the raw properties, so a
        // placement set from outside goes through NormalizeManualValues and the throttled
        // ApplyCurrentTransform like any manual edit.
        get => new GCodePlacement(ManualXValue, ManualYValue, ManualAngleValue, ManualScaleValue);
        set
        {
            ManualX = value.X;
            ManualY = value.Y;
            ManualAngle = value.AngleDeg;
            ManualScale = value.Scale;
        }
    }

    // Transform pivot in G-code (mm) coordinates: the G-code bounding-box center,
    // which is what GCodeTransformService rotates/scales G-code around when it
    // writes the transformed file. The overlay rotates around this pivot so it
    // matches G-code placement regardless of where the G-code sits on the
    // canvas (bed bottom-left; the overlay canvas is vertically flipped).
    public Point TransformPivotMm => new Point(FileTransform!.CenterX, FileTransform!.CenterY);

    /// <summary>
    /// Null offsets and angle read as 0. Scale reads null as 1.0 and is floored at 0.01, so a scale
    /// of 0 or below never reaches the transform.
    /// </summary>
    private double ManualXValue => ManualX ?? 0;
    private double ManualYValue => ManualY ?? 0;
    private double ManualAngleValue => ManualAngle ?? 0;
    private double ManualScaleValue => Math.Max(0.01, ManualScale ?? 1.0);

    /// <summary>
    /// Example with the camera on: AutoRotation -12, correction 2 and manual angle 5 give -14 + 5 =
    /// -9. With auto-rotation off, only the manual angle counts. With the camera off, the automatic
    /// position and angle are ignored entirely.
    /// </summary>
    private void UpdateAppliedValues()
    {
        if (IsCameraActive)
        {
            var autoRotation = ApplyAutoRotation
                ? ApplyRotationMagnitudeCorrection((float)AutoRotation, (float)AutoRotationMagnitudeCorrection)
                : 0f;
            AppliedX = ManualXValue + AutoPositionX;
            AppliedY = ManualYValue + AutoPositionY;
            AppliedRotation = ManualAngleValue + autoRotation;
            AppliedScale = ManualScaleValue;
        }
        else
        {
            AppliedX = ManualXValue;
            AppliedY = ManualYValue;
            AppliedRotation = ManualAngleValue;
            AppliedScale = ManualScaleValue;
        }
    }

    /// <summary>
    /// Each null is replaced at once. The reassignment re-enters the same subscription with a
    /// non-null value, where the filter drops it.
    /// </summary>
    private void NormalizeManualValues()
    {
        this.WhenAnyValue(x => x.ManualX)
            .Where(v => v == null)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => ManualX = 0);

        this.WhenAnyValue(x => x.ManualY)
            .Where(v => v == null)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => ManualY = 0);

        this.WhenAnyValue(x => x.ManualAngle)
            .Where(v => v == null)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => ManualAngle = 0);

        // A null scale becomes 1.0, and a value below 0.01 becomes 0.01. The percent notification
        // is raised on the pass that sees a valid value, including the re-entry after a
        // replacement.
        this.WhenAnyValue(x => x.ManualScale)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(v =>
            {
                if (v == null)
                {
                    ManualScale = 1.0;
                    return;
                }
                if (v.Value < 0.01)
                {
                    ManualScale = 0.01;
                }
                this.RaisePropertyChanged(nameof(ManualScalePercent));
            });
        
        // AppliedScalePercent is computed, so its notification has to follow AppliedScale by hand.
        this.WhenAnyValue(x => x.AppliedScale)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(AppliedScalePercent)));
    }

    /// <summary>
    /// Raised only by RequestGCodeUpdate, always with ShouldRegeneratePreview set. Handlers are
    /// expected to rebuild the preview from the transformed G-code.
    /// </summary>
    public event EventHandler<GCodeUpdateEventArgs>? GCodeUpdateRequested;
    /// <summary>
    /// The null! initializers hold until SetupCommands assigns real commands at the end of the
    /// constructor.
    /// </summary>
    public ReactiveCommand<Unit, Unit> MoveUpCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> MoveDownCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> MoveLeftCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> MoveRightCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> RotateCWCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> RotateCCWCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> ScaleInCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> ScaleOutCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> ResetTransformCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> CaptureMinSizeCommand { get; private set; } = null!;

    public ReactiveCommand<Unit, Unit> ApplyManualCommand { get; private set; } = null!;

    /// <summary>
    /// Steps are 1 unit for position, 1 degree for angle and 0.01 for scale. Up increases Y, and
    /// clockwise decreases the angle. Each assignment passes through the 300 ms throttle, so
    /// several quick clicks produce a single transform application.
    /// </summary>
    private void SetupCommands()
    {
        MoveUpCommand = ReactiveCommand.Create(() => 
        { 
            ManualY = ManualYValue + 1; 
        });
        
        MoveDownCommand = ReactiveCommand.Create(() => 
        { 
            ManualY = ManualYValue - 1; 
        });
        
        MoveLeftCommand = ReactiveCommand.Create(() => 
        { 
            ManualX = ManualXValue - 1; 
        });
        
        MoveRightCommand = ReactiveCommand.Create(() => 
        { 
            ManualX = ManualXValue + 1; 
        });
        
        RotateCWCommand = ReactiveCommand.Create(() => 
        { 
            ManualAngle = ManualAngleValue - 1; 
        });
        
        RotateCCWCommand = ReactiveCommand.Create(() => 
        { 
            ManualAngle = ManualAngleValue + 1; 
        });
        
        ScaleInCommand = ReactiveCommand.Create(() => 
        { 
            ManualScale = ManualScaleValue + 0.01; 
        });
        
        ScaleOutCommand = ReactiveCommand.Create(() => 
        { 
            // Example: at 0.01, subtracting gives 0, and the next line clamps it back to 0.01.
            ManualScale = ManualScaleValue - 0.01; 
            if (ManualScale < 0.01) ManualScale = 0.01;
        });
        
        ResetTransformCommand = ReactiveCommand.Create(() =>
        {
            ManualX = 0;
            ManualY = 0;
            ManualAngle = 0;
            ManualScale = 1.0;
        });

        // Copies the measured long and short sides into the minimum-size fields. Both are 0 when
        // calibration is off or unavailable, since UpdateAutoObjectSize only measures in
        // millimetres.
        CaptureMinSizeCommand = ReactiveCommand.Create(() =>
        {
            MinWidthMm = AutoObjectWidthMm;
            MinHeightMm = AutoObjectHeightMm;
        });
        
        // Calls ApplyCurrentTransform directly, so it takes effect immediately instead of waiting
        // for the throttled subscription.
        ApplyManualCommand = ReactiveCommand.Create(ApplyCurrentTransform);
    }

    /// <summary>
    /// Public entry to the same dispatch used by the throttled manual-value subscription.
    /// </summary>
    public void ReapplyTransform()
    {
        ApplyCurrentTransform();
    }

    /// <summary>
    /// With the camera off, manual values are applied. With the camera on, a target chosen and an
    /// object present, tracking is applied. Every other camera-on case falls back to manual values.
    /// </summary>
    private void ApplyCurrentTransform()
    {
        if (!IsCameraActive)
        {
            ApplyManualTransformations();
        }
        else if (!IsNoTargetSelected && LargestTrackedObject != null)
        {
            ProcessCameraUpdate();
        }
        else
        {
            ApplyManualTransformations();
        }
    }

    /// <summary>
    /// Sorting by area, largest first, treats a null area as 0. Example: areas 300, null and 900
    /// sort to [900, 300, null]. UI rank 2 maps to detection rank 1 and picks the 300 object. A
    /// rank beyond the list falls back to the largest object, and an empty list yields null.
    /// </summary>
    private void ProcessTrackingData(IReadOnlyList<TrackedObject> trackedObjects)
    {
        TrackedObjects = trackedObjects;
        
        var orderedObjects = TrackedObjects
            .OrderByDescending(obj => obj.Area ?? 0)
            .ToList();

        if (IsNoTargetSelected)
        {
            LargestTrackedObject = null;
        }
        else if (IsCustomTargetSelected)
        {
            LargestTrackedObject = _customTrackedObjectSelector?.Invoke(orderedObjects);
        }
        else
        {
            var detectionRank = MapUiRankToDetectionRank(SelectedObjectRank);
            LargestTrackedObject = orderedObjects.ElementAtOrDefault(detectionRank)
                                   ?? orderedObjects.FirstOrDefault();
        }
        
        UpdateAutoDisplayValues();
    }

    /// <summary>
    /// Example with MaxObjects 5: UI 3 maps to 2, and UI 9 clamps to 4. UI 0 or below, and the
    /// custom slot, map to 0.
    /// </summary>
    private int MapUiRankToDetectionRank(int uiRank)
    {
        if (uiRank <= 0)
        {
            return 0;
        }
        
        // The custom target slot maps to the first detection rank.
        if (CustomTargetOptionIndex is { } customIdx && uiRank == customIdx) return 0;

        return Math.Clamp(uiRank - 1, 0, MaxDetectedObjects - 1);
    }

    /// <summary>
    /// The previous custom index and whether it was selected are captured before the option list is
    /// rebuilt, because rebuilding can shift or remove the last entry. A null selector removes the
    /// custom option, and a blank label leaves the list without a custom entry.
    /// </summary>
    public void SetCustomTargetOption(string? label, Func<IReadOnlyList<TrackedObject>, TrackedObject?>? selector, bool selectCustomOption = false)
    {
        var hadCustomOption = _customTrackedObjectSelector != null;
        var previousCustomIndex = hadCustomOption ? ObjectRankOptions.Count - 1 : -1;
        var wasCustomSelected = hadCustomOption && SelectedObjectRank == previousCustomIndex;

        _customTrackedObjectSelector = selector;
        _customTargetLabel = string.IsNullOrWhiteSpace(label) ? null : label.Trim();
        UpdateObjectRankOptions();

        // The custom option is selected when the caller asks for it, or when it was already
        // selected and a selector is still present. This keeps the user on the custom entry after
        // its label or selector is replaced.
        if (_customTrackedObjectSelector != null
            && (selectCustomOption || wasCustomSelected) &&
            CustomTargetOptionIndex is { } idx)
        {
            SelectedObjectRank = idx;
        }
        else if (_customTrackedObjectSelector == null && hadCustomOption && SelectedObjectRank == previousCustomIndex)
        {
            // If the selected custom option was just removed, the selection falls back to the
            // largest object rather than to "Nenhum".
            SelectedObjectRank = 1;
        }
        else if (SelectedObjectRank > ObjectRankOptions.Count - 1)
        {
            // Otherwise the rank is clamped into the rebuilt list so it stays a valid index.
            SelectedObjectRank = ObjectRankOptions.Count - 1;
        }

        // Re-runs the selection on the last received list so the new selector takes effect without
        // waiting for the next frame.
        if (TrackedObjects != null) ProcessTrackingData(TrackedObjects);
    }

    /// <summary>
    /// Rebuilds from scratch, so for a moment the list holds only "Nenhum". Callers set
    /// SelectedObjectRank again afterwards so it matches the new list.
    /// </summary>
    private void UpdateObjectRankOptions()
    {
        ObjectRankOptions.Clear();
        ObjectRankOptions.Add("Nenhum");

        for (var i = 1; i <= MaxDetectedObjects; i++)
        {
            ObjectRankOptions.Add($"{i}º maior objeto");
        }

        if (_customTrackedObjectSelector != null && !string.IsNullOrWhiteSpace(_customTargetLabel))
        {
            ObjectRankOptions.Add(_customTargetLabel);
        }
    }

    /// <summary>
    /// Example: rank 5 selected and MaxObjects drops to 3 gives rank 3. A selected custom option
    /// moves to its new last index. The result is pushed to the camera, and any error is swallowed.
    /// </summary>
    private void OnDetectionOptionsChanged()
    {
        var hadCustomOption = IsCustomTargetSelected;
        var currentRank = SelectedObjectRank;
        UpdateObjectRankOptions();

        if (hadCustomOption && CustomTargetOptionIndex is { } customIndex)
        {
            SelectedObjectRank = customIndex;
        }
        else
        {
            SelectedObjectRank = Math.Clamp(currentRank, 0, MaxDetectedObjects);
        }

        try
        {
            PushDetectionSettings(SelectedObjectRank);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Wraps PushDetectionSettings so a failing camera call cannot end the throttled rank
    /// subscription.
    /// </summary>
    private void UpdateDetectionSelectedRank(int rank)
    {
        try
        {
            PushDetectionSettings(rank);
        }
        catch (Exception)
        {
        }
    }

    private void UpdateDetectionRotationSettings()
    {
        if (_isInitializingDetectionRotationSettings)
        {
            return;
        }

        try
        {
            PushDetectionSettings(SelectedObjectRank);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Stores the criteria as given, except that a blank label becomes null, a blank shape becomes
    /// "none", unconfigured size criteria become null, and the shape template is converted through
    /// ShapeTemplateMapper.ToBridge. It then refreshes the conveyor summary and pushes settings,
    /// which stay inert until the custom option is selected.
    /// </summary>
    public void SetTemplateDetectionCriteria(
        bool enabled,
        double? targetWidthMm,
        double? targetHeightMm,
        float? similarityThreshold,
        string? templateSelectionLabel = null,
        string? expectedShape = null,
        float? shapeMatchThreshold = null,
        int? houghCircleSensitivity = null,
        int? expectedAreaMinPx = null,
        int? expectedAreaMaxPx = null,
        bool relaxDetectionForTuning = false,
        ObjectTemplateSizeCriteria? sizeCriteria = null,
        CircleHoughOverrides? houghOverrides = null,
        ObjectShapeTemplate? shapeTemplate = null)
    {
        _templateDetectionEnabled = enabled;
        _templateShapeTemplate = ShapeTemplateMapper.ToBridge(shapeTemplate);
        _templateTargetWidthMm = targetWidthMm;
        _templateTargetHeightMm = targetHeightMm;
        _templateSimilarityThreshold = similarityThreshold;
        _templateSelectionLabel = string.IsNullOrWhiteSpace(templateSelectionLabel) ? null : templateSelectionLabel.Trim();
        _templateExpectedShape = string.IsNullOrWhiteSpace(expectedShape) ? "none" : expectedShape;
        _templateShapeMatchThreshold = shapeMatchThreshold;
        _templateHoughCircleSensitivity = houghCircleSensitivity;
        _templateHoughOverrides = houghOverrides;
        _templateExpectedAreaMinPx = expectedAreaMinPx;
        _templateExpectedAreaMaxPx = expectedAreaMaxPx;
        _relaxDetectionForTuning = relaxDetectionForTuning;
        _templateSizeCriteria = sizeCriteria?.IsConfigured == true ? sizeCriteria : null;
        UpdateConveyorTemplateState();
        try
        {
            PushDetectionSettings(SelectedObjectRank);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Three cases follow. If no template applies, no shape, Hough or area limits are sent. If a
    /// custom template applies with relax on, area limits are dropped and Hough stays only for
    /// "circle_hough". If a custom template applies strictly, any shape other than "none" enables
    /// Hough with the stored overrides.
    /// </summary>
    private void PushDetectionSettings(int selectedObjectRank)
    {
        var templateApplies = HasValidTemplateCriteria() && IsCustomTargetSelected;
        // Matching relaxed for tuning (X=0/Y=0/Theta=0): keep Hough/size as a hint, not a filter.
        var templateFilteringActive = templateApplies && !_relaxDetectionForTuning;
        // Hough radius limits are a capture-calibration property of the golden object and
        // always come from the template; only the strict/relax choice toggles below.
        var houghActive = _templateExpectedShape != "none" && (templateFilteringActive || (templateApplies && _templateExpectedShape == "circle_hough"));
        var hough = houghActive ? _templateHoughOverrides : null;
        // Base options are copied from the service's current DetectionOptions, so only rank,
        // rotation, template and stability fields change here.
        var options = CameraService?.DetectionOptions ?? new CameraDetectionOptions();

        // SelectedRank is converted to zero-based. DetectionMargin turns the percent into a
        // fraction, so 10 becomes 0.1.
        CameraService?.SetDetectionSettings(new DetectionSettings
        {
            SelectedRank = MapUiRankToDetectionRank(selectedObjectRank),
            MaxObjects = options.MaxObjects,
            StabilizeImage = options.StabilizeImage,
            DetectInnerContours = options.DetectInnerContours,
            KalmanFilter = options.ToKalmanFilterConfig(),
            AutoRotationEnabled = ApplyAutoRotation,
            RotationReferenceEdge = SelectedRotationReference switch
            {
                RotationRefBottomEdge => "bottom_edge",
                RotationRefShortestBottomEdge => "shortest_bottom_edge",
                _ => "longest_bottom_edge"
            },
            ExpectedShape = houghActive ? _templateExpectedShape : null,
            ShapeMatchThreshold = houghActive ? _templateShapeMatchThreshold : null,
            HoughCircleSensitivity = houghActive ? _templateHoughCircleSensitivity : null,
            HoughDp = hough?.Dp,
            HoughMinDist = hough?.MinDist,
            HoughParam1 = hough?.Param1,
            HoughMinRadius = hough?.MinRadius,
            HoughMaxRadius = hough?.MaxRadius,
            MinArea = templateFilteringActive ? _templateExpectedAreaMinPx : null,
            MaxArea = templateFilteringActive ? _templateExpectedAreaMaxPx : null,
            TemplateCriteria = BuildTemplateCriteria(),
            StableFrameCount = ConveyorStableFrameCount,
            MaxStableDriftPx = (float)ConveyorMaxStableCentroidDriftPx,
            DetectionMargin = (float)(DetectionMarginPercent / 100.0)
        });
    }

    /// <summary>
    /// Always returns an object. Enabled is false unless a valid template applies to the selected
    /// custom option, and then every other field stays null. Size fields require
    /// HasTemplateSizeTarget, shape fields require a shape other than "none", and the long/short
    /// range requires size criteria in Range mode.
    /// </summary>
    private TemplateCriteria? BuildTemplateCriteria()
    {
        var usingCustomTarget = HasValidTemplateCriteria() && IsCustomTargetSelected;
        var hasSizeTarget = usingCustomTarget && HasTemplateSizeTarget();
        var hasShapeTarget = usingCustomTarget && _templateExpectedShape != "none";

        // Measured long/short range of the configured Picture Template — armed whenever the
        // object is inside the measured envelope. Allow-list, no mode coupling.
        var templateRange = usingCustomTarget && _templateSizeCriteria?.Mode == TemplateSizeMode.Range
            ? _templateSizeCriteria : null;

        return new TemplateCriteria
        {
            MinLongMm = templateRange != null ? (float)templateRange.MinLongMm : null,
            MaxLongMm = templateRange != null ? (float)templateRange.MaxLongMm : null,
            MinShortMm = templateRange != null ? (float)templateRange.MinShortMm : null,
            MaxShortMm = templateRange != null ? (float)templateRange.MaxShortMm : null,
            Enabled = usingCustomTarget,
            TargetWidthMm = hasSizeTarget ? (float?)_templateTargetWidthMm!.Value : null,
            TargetHeightMm = hasSizeTarget ? (float?)_templateTargetHeightMm!.Value : null,
            SimilarityThreshold = hasSizeTarget ? _templateSimilarityThreshold : null,
            Shape = hasShapeTarget ? _templateExpectedShape : null,
            ShapeThreshold = hasShapeTarget ? _templateShapeMatchThreshold : null,
            ShapeTemplate = usingCustomTarget ? _templateShapeTemplate : null
        };
    }

    /// <summary>
    /// Width and height must both be positive, and the threshold must lie within 0 to 1 inclusive.
    /// Any null fails the check.
    /// </summary>
    private bool HasTemplateSizeTarget()
    {
        return _templateTargetWidthMm is > 0
               && _templateTargetHeightMm is > 0
               && _templateSimilarityThreshold is >= 0 and <= 1;
    }

    /// <summary>
    /// Does not depend on the selected rank. It only requires UseTemplateForConveyor and a valid
    /// template, and then returns the stored size criteria, which may be null.
    /// </summary>
    public ObjectTemplateSizeCriteria? GetTemplateSizeCriteriaForConveyor()
    {
        if (!UseTemplateForConveyor || !HasValidTemplateCriteria())
        {
            return null;
        }

        return _templateSizeCriteria;
    }

    /// <summary>
    /// On failure all out values are zero. It succeeds only when the template has a complete size
    /// target, so a template with only a shape returns false.
    /// </summary>
    public bool TryGetTemplateCriteriaForConveyor(out double targetWidthMm, out double targetHeightMm, out float similarityThreshold)
    {
        targetWidthMm = 0;
        targetHeightMm = 0;
        similarityThreshold = 0;

        if (!UseTemplateForConveyor || !HasValidTemplateCriteria() || !HasTemplateSizeTarget())
        {
            return false;
        }

        targetWidthMm = _templateTargetWidthMm!.Value;
        targetHeightMm = _templateTargetHeightMm!.Value;
        similarityThreshold = _templateSimilarityThreshold!.Value;
        return true;
    }

    /// <summary>
    /// Disabled criteria are never valid. When enabled, either a complete size target or a mapped
    /// shape template is enough.
    /// </summary>
    private bool HasValidTemplateCriteria()
    {
        if (!_templateDetectionEnabled)
        {
            return false;
        }

        // A shape template is a valid target on its own (contour-only match),
        // in addition to a template carrying recorded size thresholds.
        return HasTemplateSizeTarget() || _templateShapeTemplate != null;
    }

    /// <summary>
    /// With a size target the summary shows width x height to one decimal and the threshold as a
    /// whole percent. Example: 40, 20 and 0.85 give "40.0 x 20.0 mm" and 85 percent. A contour-only
    /// template shows its ScoreThreshold, or 0 if it is missing.
    /// </summary>
    private void UpdateConveyorTemplateState()
    {
        HasTemplateCriteriaForConveyor = HasValidTemplateCriteria();
        if (!HasTemplateCriteriaForConveyor)
        {
            ConveyorTemplateDisplayText = "Nenhum template selecionado.";
            return;
        }

        var selection = string.IsNullOrWhiteSpace(_templateSelectionLabel)
            ? "Template ativo"
            : _templateSelectionLabel;
        var summary = HasTemplateSizeTarget()
            ? $"{selection}: {_templateTargetWidthMm!.Value:F1} x {_templateTargetHeightMm!.Value:F1} mm | limiar {_templateSimilarityThreshold!.Value:P0}"
            : $"{selection}: gabarito de contorno | limiar {(_templateShapeTemplate?.ScoreThreshold ?? 0.0):P0}";
        ConveyorTemplateDisplayText = summary;
    }

    /// <summary>
    /// A null service or an exception counts as uncalibrated. In that case the warning is raised
    /// and the camera is switched back off, which releases the stream through the IsCameraActive
    /// subscription.
    /// </summary>
    private void EnsureCalibrationBeforeCameraUse()
    {
        var calibrated = false;

        try
        {
            calibrated = CameraService is not null && CameraService.IsCalibrated();
        }
        catch (Exception)
        {
            calibrated = false;
        }

        if (calibrated)
        {
            return;
        }

        CalibrationWarningToastRequested?.Invoke("Por favor, calibre a câmera antes de ativá-la.");
        IsCameraActive = false;
    }

    /// <summary>
    /// Without a target, every automatic value is zeroed. Otherwise the pixel centroid is used and
    /// replaced by millimetres only when calibration is enabled, confirmed and returns both
    /// coordinates. On any failure the pixel value is kept and shown.
    /// </summary>
    private void UpdateAutoDisplayValues()
    {
        if (LargestTrackedObject == null)
        {
            AutoPositionX = 0;
            AutoPositionY = 0;
            AutoRotation = 0;
            AutoObjectWidthMm = 0;
            AutoObjectHeightMm = 0;
            return;
        }

        var centroid = LargestTrackedObject.Centroid;
        var angle = LargestTrackedObject.Angle ?? 0;
        
        var positionX = centroid.X ?? 0;
        var positionY = centroid.Y ?? 0;

        // Convert to real-world mm coordinates when calibration is available/applied
        if (UseCalibration && CameraService is not null)
        {
            try
            {
                if (CameraService.IsCalibrated())
                {
                    var pt = new PointCoordinates { X = centroid.X, Y = centroid.Y };
                    var real = CameraService.GetRealCoordinate(pt);
                    if (real != null && real.X.HasValue && real.Y.HasValue)
                    {
                        positionX = real.X.Value;
                        positionY = real.Y.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog.WriteLine("[AUTO DISPLAY] Erro ao converter coordenadas: " + ex.Message);
            }
        }

        AutoPositionX = positionX;
        AutoPositionY = positionY;
        AutoRotation = angle;
        UpdateAutoObjectSize();
    }

    /// <summary>
    /// The sizes are reset first, so any early return leaves them at 0. Only the first four
    /// bounding-box corners are used, and a missing coordinate, before or after conversion, aborts.
    /// </summary>
    private void UpdateAutoObjectSize()
    {
        AutoObjectWidthMm = 0;
        AutoObjectHeightMm = 0;

        if (LargestTrackedObject?.BoundingBox == null || LargestTrackedObject.BoundingBox.Count < 4)
        {
            return;
        }

        if (!UseCalibration || CameraService is null)
        {
            return;
        }

        try
        {
            if (!CameraService.IsCalibrated())
            {
                return;
            }

            var points = new List<(double X, double Y)>();
            foreach (var p in LargestTrackedObject.BoundingBox.Take(4))
            {
                if (p?.X is not { } x || p?.Y is not { } y)
                {
                    return;
                }

                var real = CameraService.GetRealCoordinate(new PointCoordinates { X = p.X, Y = p.Y });
                if (real?.X is not { } rx || real?.Y is not { } ry)
                {
                    return;
                }

                points.Add((rx, ry));
            }

            if (points.Count < 4)
            {
                return;
            }

            var edge01 = Distance(points[0], points[1]);
            var edge12 = Distance(points[1], points[2]);
            var edge23 = Distance(points[2], points[3]);
            var edge30 = Distance(points[3], points[0]);

            // Opposite edges are averaged, and then the longer side is reported as width. Example:
            // corners (0,0), (40,0), (40,20) and (0,20) give edges 40, 20, 40 and 20, so width is
            // 40 and height is 20.
            var width = (edge01 + edge23) / 2.0;
            var height = (edge12 + edge30) / 2.0;

            AutoObjectWidthMm = Math.Max(width, height);
            AutoObjectHeightMm = Math.Min(width, height);
        }
        catch (Exception ex)
        {
            DebugLog.WriteLine("[AUTO DISPLAY] Erro ao calcular tamanho do objeto: " + ex.Message);
        }
    }

    private static double Distance((double X, double Y) a, (double X, double Y) b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Example: -10 with +3 gives -13. 5 with -8 gives 0, because the magnitude is clamped at 0
    /// rather than flipping sign. An angle of exactly 0 stays 0 whatever the correction.
    /// </summary>
    private static float ApplyRotationMagnitudeCorrection(float angle, float magnitudeCorrection)
    {
        if (angle == 0)
        {
            return 0;
        }

        var sign = Math.Sign(angle);
        var corrected = Math.Abs(angle) + magnitudeCorrection;
        if (corrected < 0)
        {
            corrected = 0;
        }

        return (float)(sign * corrected);
    }

    /// <summary>
    /// Runs only when the transform is a GCodeTransformService with an input path. It then applies
    /// the tracked object's pose and requests a preview rebuild, even if the transform was
    /// cancelled.
    /// </summary>
    private void ProcessCameraUpdate()
    {
        if (!this.IsCameraActive)
        {
            return;
        }
        
        var gCodeService = this.FileTransform as GCodeTransformService;
        if (gCodeService == null || string.IsNullOrEmpty(gCodeService.InputFilePath))
        {
            DebugLog.WriteLine("[CÂMERA] Aguardando GCode...");
            return;
        }

        if (LargestTrackedObject != null)
        {
            DebugLog.WriteLine("[CÂMERA] ========== Atualização ==========");
            DebugLog.WriteLine("[CÂMERA] Objeto ID " + LargestTrackedObject.Id);
            ApplyTrackingTransformations();
            RequestGCodeUpdate();
        }
    }

    private void ApplyTrackingTransformations()
    {
        if (LargestTrackedObject == null)
        {
            return;
        }
        
        ApplyTrackingTransformationsCore(LargestTrackedObject);
    }
    
    /// <summary>
    /// Besides requiring an input path, the G-code input file must exist on disk. With calibration
    /// enabled, any step that fails to yield millimetres returns with the flag still false, so
    /// pixels are never mixed into a calibrated placement.
    /// </summary>
    private void ApplyTrackingTransformationsCore(TrackedObject obj)
    {
        _trackingTransformApplied = false;
        if (!this.IsCameraActive)
        {
            DebugLog.WriteLine("[CÂMERA] Câmera não está ativa - transformações não serão aplicadas");
            return;
        }

        if (this.FileTransform is GCodeTransformService gCodeService)
        {
            if (string.IsNullOrEmpty(gCodeService.InputFilePath))
            {
                DebugLog.WriteLine("[AUTO] Erro: Arquivo GCode não configurado");
                return;
            }
            
            if (!File.Exists(gCodeService.InputFilePath))
            {
                DebugLog.WriteLine("[AUTO] Erro: Arquivo não encontrado: " + gCodeService.InputFilePath);
                return;
            }
        }

        var centroid = obj.Centroid;
        var angle = obj.Angle ?? 0;
        
        DebugLog.WriteLine($"[CÂMERA] Objeto detectado - ID: {obj.Id}, Centroid: ({centroid.X:F2}, {centroid.Y:F2})");
        
        var positionX = (float)centroid.X!;
        var positionY = (float)centroid.Y!;
        
        if (UseCalibration && CameraService != null)
        {
            try
            {
                // Verifica se a calibração foi confirmada
                bool isCalibrated = CameraService.IsCalibrated();
                DebugLog.WriteLine("[CÂMERA] Verificação de calibração: " + (isCalibrated ? "CONFIRMADA" : "NÃO CONFIRMADA"));
                
                if (isCalibrated)
                {
                    // Converte coordenadas de pixel para mm
                    var pointToConvert = new PointCoordinates
                    {
                        X = centroid.X,
                        Y = centroid.Y
                    };
                    
                    var realCoordinate = CameraService.GetRealCoordinate(pointToConvert);
                    if (realCoordinate != null)
                    {
                        DebugLog.WriteLine($"[CÂMERA] RealCoord recebido: X={realCoordinate.X}, Y={realCoordinate.Y}");
                        
                        if (realCoordinate.X.HasValue && realCoordinate.Y.HasValue)
                        {
                            // Usa coordenadas em mm
                            positionX = (float)realCoordinate.X.Value;
                            positionY = (float)realCoordinate.Y.Value;
                            DebugLog.WriteLine("[CÂMERA] ✓ Conversão aplicada:");
                            DebugLog.WriteLine($"[CÂMERA]   Imagem (px): X={centroid.X:F2}, Y={centroid.Y:F2}");
                            DebugLog.WriteLine($"[CÂMERA]   Real (mm):   X={positionX:F2}, Y={positionY:F2}");
                        }
                        else
                        {
                            DebugLog.WriteLine("[CÂMERA] ⚠ ERRO: Coordenadas reais são null!");
                            DebugLog.WriteLine($"[CÂMERA] → X.HasValue={realCoordinate.X.HasValue}, Y.HasValue={realCoordinate.Y.HasValue}");
                            DebugLog.WriteLine("[CÂMERA] → Transformação CANCELADA");
                            return; // CANCELA transformação se calibração falhou
                        }
                    }
                    else
                    {
                        DebugLog.WriteLine("[CÂMERA] ⚠ ERRO: GetRealCoordinate retornou null!");
                        DebugLog.WriteLine("[CÂMERA] → Transformação CANCELADA");
                        return; // CANCELA transformação se calibração falhou
                    }
                }
                else
                {
                    DebugLog.WriteLine("[CÂMERA] ⚠ ERRO: Calibração não está confirmada!");
                    DebugLog.WriteLine("[CÂMERA] → Transformação CANCELADA para evitar posicionamento incorreto");
                    return; // CANCELA transformação se calibração falhou
                }
            }
            catch (InvalidOperationException ex)
            {
                DebugLog.WriteLine("[CÂMERA] ✗ ERRO: " + ex.Message);
                DebugLog.WriteLine("[CÂMERA] → A calibração NÃO foi confirmada corretamente");
                DebugLog.WriteLine("[CÂMERA] → Transformação CANCELADA para evitar posicionamento incorreto");
                return; // CANCELA transformação se calibração falhou
            }
            catch (Exception ex)
            {
                DebugLog.WriteLine("[CÂMERA] ✗ Erro inesperado: " + ex.Message);
                return;
            }
        }
        else
        {
            // With calibration disabled, the pixel centroid is used directly as the position.
            DebugLog.WriteLine("[CÂMERA] ⚠ ATENÇÃO: Calibração desabilitada!");
            DebugLog.WriteLine($"[CÂMERA] → Usando coordenadas em PIXELS: X={centroid.X:F2}, Y={centroid.Y:F2}");
        }
        
        try
        {
            // Example: detected (120.5, 80) plus manual (2, -1) gives (122.5, 79). An auto angle
            // of -10 with correction 1 gives -11, and a manual 3 makes -8. The auto angle is
            // zeroed before correction when ApplyAutoRotation is off.
            float finalX = positionX + (float)ManualXValue;
            float finalY = positionY + (float)ManualYValue;
            float correctedAutoAngle = ApplyRotationMagnitudeCorrection(
                ApplyAutoRotation ? (float)angle : 0f,
                (float)AutoRotationMagnitudeCorrection);
            float finalAngle = correctedAutoAngle + (float)ManualAngleValue;
            
            // TranslateCenterAbsolute places the G-code's geometric centre on the target point. If
            // it returns false, the plain absolute translation is used instead.
            if (FileTransform is GCodeTransformService absoluteGCodeService)
            {
                // Mapear o CENTRO REAL da geometria pré-transformada
                // para a posição detectada no frame ao vivo.
                // Sem isso, objetos fora de (0,0) são posicionados pelo offset
                // de bounds do DXF/GCode e não pelo objeto detectado.
                if (!absoluteGCodeService.TranslateCenterAbsolute(finalX, finalY))
                {
                    DebugLog.WriteLine("[CÂMERA] ⚠ Não foi possível calcular o centro do GCode; usando translação direta.");
                    absoluteGCodeService.TranslateAbsolute(finalX, finalY);
                }
            }
            else
            {
                FileTransform!.TranslateAbsolute(finalX, finalY);
            }
            
            // Translate, scale and rotate are set first, and Apply runs last. The flag is set only
            // after Apply returns, so an exception leaves it false.
            FileTransform!.ScaleAbsolute((float)ManualScaleValue, (float)ManualScaleValue);
            FileTransform.RotateAbsolute(finalAngle);
            FileTransform.Apply();
            _trackingTransformApplied = true;
            
            DebugLog.WriteLine("[CÂMERA] ✓ Transformações aplicadas!");
            DebugLog.WriteLine($"[CÂMERA]   Posição detectada: X={positionX:F2}, Y={positionY:F2}");
            DebugLog.WriteLine($"[CÂMERA]   Offset manual: X={ManualXValue:F2}, Y={ManualYValue:F2}");
            DebugLog.WriteLine($"[CÂMERA]   Posição final: X={finalX:F2}, Y={finalY:F2}");
            DebugLog.WriteLine($"[CÂMERA]   Offset aplicado no GCode: X={FileTransform.PositionX:F2}, Y={FileTransform.PositionY:F2}");
            DebugLog.WriteLine($"[CÂMERA]   Rotação rastreada (display): {angle:F2}°");
            DebugLog.WriteLine($"[CÂMERA]   Rotação rastreada corrigida: {correctedAutoAngle:F2}°");
            DebugLog.WriteLine($"[CÂMERA]   Rotação manual: {ManualAngleValue:F2}°");
            DebugLog.WriteLine($"[CÂMERA]   Rotação aplicada no GCode: {finalAngle:F2}°");
            DebugLog.WriteLine($"[CÂMERA]   Escala: {ManualScaleValue:F2}");
        }
        catch (Exception ex)
        {
            DebugLog.WriteLine("[CÂMERA] ✗ Erro ao aplicar transformações: " + ex.Message);
        }
    }

    /// <summary>
    /// Only a GCodeTransformService is checked for an input path, and other transforms go straight
    /// to the operations. The sequence is translate, rotate, scale and then Apply. The update event
    /// is raised only if none of these throws.
    /// </summary>
    private void ApplyManualTransformations()
    {
        if (this.FileTransform is GCodeTransformService gCodeService && 
            string.IsNullOrEmpty(gCodeService.InputFilePath))
        {
            DebugLog.WriteLine("[MANUAL] Erro: Arquivo GCode não configurado. Gere o GCode primeiro.");
            return;
        }

        try
        {
            FileTransform!.TranslateAbsolute((float)ManualXValue, (float)ManualYValue);
            FileTransform!.RotateAbsolute((float)ManualAngleValue);
            FileTransform!.ScaleAbsolute((float)ManualScaleValue, (float)ManualScaleValue);
            FileTransform!.Apply();
            
            RequestGCodeUpdate();
        }
        catch (Exception ex)
        {
            DebugLog.WriteLine("[MANUAL] Erro ao aplicar transformações: " + ex.Message);
        }
    }

    /// <summary>
    /// Both the manual path and the periodic camera path call this to request a preview rebuild.
    /// </summary>
    private void RequestGCodeUpdate()
    {
        GCodeUpdateRequested?.Invoke(this, new GCodeUpdateEventArgs 
        { 
            ShouldRegeneratePreview = true 
        });
    }
    
    /// <summary>
    /// Aplica transformações do objeto atual e gera arquivo GCode transformado
    /// </summary>
    public string? TransformCurrentObjectAndGetGCodePath()
    {
        // Each unmet precondition returns null. Unlike ProcessCameraUpdate, this raises no
        // GCodeUpdateRequested. OutputFilePath is returned only when this call's tracking
        // transform was applied and a file is present at that path.
        if (!IsCameraActive)
        {
            return null;
        }
        
        if (LargestTrackedObject == null)
        {
            return null; // Sem objeto detectado
        }

        var gCodeService = this.FileTransform as GCodeTransformService;
        if (gCodeService == null)
        {
            return null; // Não é serviço de GCode
        }

        if (string.IsNullOrEmpty(gCodeService.InputFilePath))
        {
            return null;
        }

        ApplyTrackingTransformations();
        if (!_trackingTransformApplied)
        {
            return null;
        }
        
        if (string.IsNullOrEmpty(gCodeService.OutputFilePath) || 
            !File.Exists(gCodeService.OutputFilePath))
        {
            return null;
        }

        return gCodeService.OutputFilePath;
    }
    
    /// <summary>
    /// Aplica transformações de um objeto específico e gera arquivo GCode transformado
    /// </summary>
    public string? TransformCurrentObjectAndGetGCodePath(TrackedObject obj)
    {
        // Uses the given object regardless of SelectedObjectRank, even when "Nenhum" is selected.
        // The resulting FileTransform state stays in place until the next manual or periodic
        // application replaces it.
        if (!IsCameraActive)
        {
            return null;
        }

        var gCodeService = this.FileTransform as GCodeTransformService;
        if (gCodeService == null)
        {
            return null;
        }

        if (string.IsNullOrEmpty(gCodeService.InputFilePath))
        {
            return null;
        }

        // Aplica transformações do objeto específico
        ApplyTrackingTransformationsCore(obj);
        if (!_trackingTransformApplied)
        {
            return null;
        }
        
        if (string.IsNullOrEmpty(gCodeService.OutputFilePath) || 
            !File.Exists(gCodeService.OutputFilePath))
        {
            return null;
        }

        return gCodeService.OutputFilePath;
    }
}
