/*
 * Runs a multi-layer galvo laser engraving job from a ZIP that holds one G-code file per layer
 * plus a parametros.json with the engraving, ramp, Z-step and clean settings. LoadZip replaces the
 * import folder with the ZIP contents, copies the JSON values into the bindable properties and
 * lists the layer files. StartJob sends the layer-0 parameters, queues every layer on the GalvoApi
 * and marks them one by one. During the loop it resends power and speed only when the ramp changes
 * them, steps Z every N layers, and can run a surface clean before the layers and clean passes
 * between and after them. Pause, resume and cancel reach the running loop through a one-slot
 * semaphore gate, a per-run CancellationTokenSource and a user-cancel flag. Progress and messages
 * are posted to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Avalonia.Threading;
using DorleLix.Modules.Galvo.Services.Machine;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.Machine.Controller;
using DorleLix.Modules.Shared.Services.Session;
using static DorleLix.Modules.Shared.Utils.Common;
using static DorleLix.Modules.Shared.Utils.Globals;
using static DorleLix.Modules.Shared.Utils.SettingsManager;
using GalvoGarritixDLL.Models;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Galvo.Pages.Engraving3D;

public class Engraving3DViewModel : ReactiveObject
{
    /// <summary>
    /// Array order defines RampModeIndex, so index 0 is linear, 1 is quadratic and 2 is
    /// exponential.
    /// </summary>
    private static readonly string[] _rampModes = { "linear", "quadratic", "exponential" };
    private readonly IZipDialogService _zipDialogService;

    /// <summary>
    /// Shared by every failure path in this class; each path overwrites Message before calling
    /// Open.
    /// </summary>
    public PopupDialogViewModel ErrorDialog { get; } = new()
    {
        Title = "Erro",
        Icon = IconPacks.Avalonia.Lucide.PackIconLucideKind.TriangleAlert,
        Buttons = PopupDialogButtons.Ok
    };

    [Reactive] public ISession? Session { get; private set; }

    /// <summary>
    /// Controller, Connection and Api are recomputed from Session on each access. Each is null when
    /// there is no session, when the controller is not a GalvoController, or when its Api is not a
    /// GalvoApi.
    /// </summary>
    private GalvoController? Controller => Session?.Controller as GalvoController;
    private DorleLix.Modules.Shared.Services.Machine.Connection.IConnection? Connection => Controller?.Connection;
    private GalvoApi? Api => Controller?.Api as GalvoApi;

    // Engraving parameters

    private int _power;
    /// <summary>
    /// Power for the first layer; BuildMachineParameters ramps it toward PowerEnd and clamps the
    /// result to 1..100.
    /// </summary>
    public int Power
    {
        get => _power;
        set => this.RaiseAndSetIfChanged(ref _power, value);
    }

    private int _speed;
    /// <summary>
    /// Speed for the first layer; BuildMachineParameters ramps it toward SpeedEnd with a floor of
    /// 1.
    /// </summary>
    public int MarkSpeed
    {
        get => _speed;
        set => this.RaiseAndSetIfChanged(ref _speed, value);
    }

    private int _frequency;
    public int Frequency
    {
        get => _frequency;
        set => this.RaiseAndSetIfChanged(ref _frequency, value);
    }

    /// <summary>
    /// StartJob moves Z only when this is above zero, so 0 or a negative value disables all Z
    /// moves.
    /// </summary>
    private int _stepEvery;
    public int StepRiseEveryXLayers
    {
        get => _stepEvery;
        set => this.RaiseAndSetIfChanged(ref _stepEvery, value);
    }

    private float _stepRiseMM;
    public float StepRiseMM
    {
        get => _stepRiseMM;
        set
        {
            // The tolerance check lets this setter and the StepRiseIndex setter update each other
            // without looping back and forth over float noise.
            if (Math.Abs(_stepRiseMM - value) < 0.0001f) return;
            this.RaiseAndSetIfChanged(ref _stepRiseMM, value);
            // Snaps the dropdown to the closest listed option but keeps the exact value, e.g. 0.12
            // selects 0.10 (distance 0.02 versus 0.03 for 0.15). The field is written directly
            // because going through StepRiseIndex would overwrite 0.12 with 0.10.
            var nearestIndex = GetNearestStepRiseIndex(value);
            if (_stepRiseIndex != nearestIndex)
            {
                _stepRiseIndex = nearestIndex;
                this.RaisePropertyChanged(nameof(StepRiseIndex));
            }
        }
    }

    /// <summary>
    /// Whole-millimetre entries of 1 or more (1, 5, 10, 50) pass IsBluetoothZStep, so StartJob
    /// sends them as direct Z moves; the fractional entries configure the stepper step.
    /// </summary>
    private static readonly IReadOnlyList<float> _stepRiseOptions =
        new[] { 0.01f, 0.02f, 0.03f, 0.04f, 0.05f, 0.06f, 0.07f, 0.08f, 0.09f, 0.10f, 0.15f, 0.20f, 0.25f, 0.30f, 0.35f, 0.40f, 0.45f, 0.50f, 0.55f, 0.60f, 0.65f, 0.70f, 0.75f, 0.80f, 0.85f, 0.90f, 0.95f, 1.00f, 5.00f, 10.00f, 50.00f };

    public IReadOnlyList<float> StepRiseOptions => _stepRiseOptions;

    private int _stepRiseIndex;
    public int StepRiseIndex
    {
        get => _stepRiseIndex;
        set
        {
            // Out-of-range indexes, such as -1 from a cleared selection, are ignored and leave
            // both values unchanged.
            if (value < 0 || value >= _stepRiseOptions.Count) return;
            if (_stepRiseIndex == value) return;
            this.RaiseAndSetIfChanged(ref _stepRiseIndex, value);
            var nextValue = _stepRiseOptions[value];
            // Pushes the option value only when it differs. The StepRiseMM setter then computes
            // the same nearest index and stops there.
            if (Math.Abs(_stepRiseMM - nextValue) > 0.0001f)
            {
                StepRiseMM = nextValue;
            }
        }
    }

    /// <summary>
    /// Linear scan over the options. The strict comparison keeps the earlier option when two
    /// options are equally close.
    /// </summary>
    private static int GetNearestStepRiseIndex(float stepRiseMm)
    {
        var nearestIndex = 0;
        var nearestDistance = float.MaxValue;

        for (var i = 0; i < _stepRiseOptions.Count; i++)
        {
            var distance = Math.Abs(_stepRiseOptions[i] - stepRiseMm);
            if (distance >= nearestDistance) continue;

            nearestDistance = distance;
            nearestIndex = i;
        }

        return nearestIndex;
    }

    private float _lineSpacing;
    public float LineSpacing
    {
        get => _lineSpacing;
        set => this.RaiseAndSetIfChanged(ref _lineSpacing, value);
    }

    private int _powerEnd;
    public int PowerEnd
    {
        get => _powerEnd;
        set => this.RaiseAndSetIfChanged(ref _powerEnd, value);
    }

    private int _speedEnd;
    public int SpeedEnd
    {
        get => _speedEnd;
        set => this.RaiseAndSetIfChanged(ref _speedEnd, value);
    }

    private float _rotationAngle;
    public float RotationAngle
    {
        get => _rotationAngle;
        set => this.RaiseAndSetIfChanged(ref _rotationAngle, value);
    }

    private int _stepDirectionIndex;
    /// <summary>
    /// Index 0 means the Z direction is up; any other value means down. LoadZip sets 1 only when
    /// ZDirection is "down".
    /// </summary>
    public int StepDirectionIndex
    {
        get => _stepDirectionIndex;
        set => this.RaiseAndSetIfChanged(ref _stepDirectionIndex, value);
    }

    /// <summary>
    /// Only used to choose the "up" or "down" text sent with the Z move commands.
    /// </summary>
    private float StepSign => StepDirectionIndex == 0 ? 1f : -1f;

    private string _rampMode = "linear";
    public int RampModeIndex
    {
        // Maps the stored mode string back to its array position. A mode read from JSON that is
        // not in the list gives -1 and shows as 0 (linear), which matches ApplyRamp's default
        // branch.
        get => Math.Max(0, Array.IndexOf(_rampModes, _rampMode));
        set
        {
            // An out-of-range index falls back to linear. There is no int backing field, so both
            // change notifications are raised manually on every set, even when the value is
            // unchanged.
            _rampMode = value >= 0 && value < _rampModes.Length
                ? _rampModes[value]
                : "linear";

            this.RaisePropertyChanged(nameof(RampModeIndex));
            this.RaisePropertyChanged(nameof(RampModeDescription));
        }
    }

    private bool _enableCleanPass;
    public bool EnableCleanPass
    {
        get => _enableCleanPass;
        set => this.RaiseAndSetIfChanged(ref _enableCleanPass, value);
    }

    /// <summary>
    /// The clean-pass defaults match the fallbacks LoadZip restores when the JSON gives zero or
    /// negative power or speed.
    /// </summary>
    private int _cleanPower = 15;
    public int CleanPower
    {
        get => _cleanPower;
        set => this.RaiseAndSetIfChanged(ref _cleanPower, value);
    }

    private int _cleanSpeed = 3000;
    public int CleanSpeed
    {
        get => _cleanSpeed;
        set => this.RaiseAndSetIfChanged(ref _cleanSpeed, value);
    }

    private int _cleanFrequency = 115;
    public int CleanFrequency
    {
        get => _cleanFrequency;
        set => this.RaiseAndSetIfChanged(ref _cleanFrequency, value);
    }

    private float _cleanLineSpacing = 0.010f;
    public float CleanLineSpacing
    {
        get => _cleanLineSpacing;
        set => this.RaiseAndSetIfChanged(ref _cleanLineSpacing, value);
    }

    private int _cleanRepetitions = 1;
    public int CleanRepetitions
    {
        get => _cleanRepetitions;
        set => this.RaiseAndSetIfChanged(ref _cleanRepetitions, value);
    }

    /// <summary>
    /// Has no public property and is set only by LoadZip. ExecuteCleanPassAsync uses clean.gcode in
    /// "file" mode when it exists, and the last layer otherwise.
    /// </summary>
    private string _cleanMode = "last"; // "last" or "file"
    /// <summary>
    /// At 0 no clean runs between layers; only the final clean after the loop runs, if
    /// EnableCleanPass is set.
    /// </summary>
    private int _cleanEveryXLayers;
    public int CleanEveryXLayers
    {
        get => _cleanEveryXLayers;
        set => this.RaiseAndSetIfChanged(ref _cleanEveryXLayers, value);
    }

    private bool _enableSurfaceClean;
    public bool EnableSurfaceClean
    {
        get => _enableSurfaceClean;
        set => this.RaiseAndSetIfChanged(ref _enableSurfaceClean, value);
    }

    private int _surfaceCleanPower = 60;
    public int SurfaceCleanPower
    {
        get => _surfaceCleanPower;
        set => this.RaiseAndSetIfChanged(ref _surfaceCleanPower, value);
    }

    private int _surfaceCleanSpeed = 1500;
    public int SurfaceCleanSpeed
    {
        get => _surfaceCleanSpeed;
        set => this.RaiseAndSetIfChanged(ref _surfaceCleanSpeed, value);
    }

    private int _surfaceCleanRepetitions = 1;
    public int SurfaceCleanRepetitions
    {
        get => _surfaceCleanRepetitions;
        set => this.RaiseAndSetIfChanged(ref _surfaceCleanRepetitions, value);
    }

    /// <summary>
    /// The default branch covers "linear" and any unrecognised mode string, both of which ApplyRamp
    /// treats as linear.
    /// </summary>
    public string RampModeDescription => _rampMode switch
    {
        "quadratic" => "Queda mais rapida no fim",
        "exponential" => "Queda agressiva",
        _ => "Queda uniforme camada a camada"
    };

    // Job state

    [Reactive] public string LoadedFileName { get; set; }
    [Reactive] public int CurrentFrame { get; set; }
    [Reactive] public int TotalLayers { get; set; }
    [Reactive] public double ProgressPercent { get; set; }
    [Reactive] public string SelectedLayer { get; set; }
    [Reactive] public bool IsRunning { get; set; }
    [Reactive] public bool IsPaused { get; set; }
    [Reactive] public bool IsLightRunning { get; set; }
    [Reactive] public string LightGCodePath { get; set; }
    [Reactive] public string CleanGCodePath { get; set; }
    [Reactive] public int StartFromLayer { get; set; }
    [Reactive] public int CurrentPower { get; set; }
    [Reactive] public int CurrentSpeed { get; set; }
    [Reactive] public string StatusText { get; set; }
    [Reactive] public string ElapsedTime { get; set; }
    [Reactive] public string LayerTime { get; set; }
    [Reactive] public bool ShowAdvancedSettings { get; set; }

    public ObservableCollection<string> StatusLog { get; } = new();
    public ObservableCollection<string> GCodeLayers { get; } = new();
    /// <summary>
    /// Computed from the collection and not notified on its own, so LoadZip raises its change after
    /// refilling GCodeLayers.
    /// </summary>
    public bool HasLayers => GCodeLayers.Count > 0;
    /// <summary>
    /// Derived from three reactive properties; the constructor subscription raises its change
    /// whenever any of them changes.
    /// </summary>
    public bool ShowPauseButton => IsRunning && !IsPaused && !IsLightRunning;
    public bool ShowCancelButton => IsRunning || IsLightRunning;
    public string AdvancedSettingsButtonText => ShowAdvancedSettings ? "Ocultar avançadas" : "Mostrar avançadas";

    // Commands

    public IObservable<bool> CanControl { get; }
    public ReactiveCommand<Unit, Unit> LoadZipCommand { get; }
    public ReactiveCommand<Unit, Unit> StartCommand { get; }
    public ReactiveCommand<Unit, Unit> PauseCommand { get; }
    public ReactiveCommand<Unit, Unit> ResumeCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    public ReactiveCommand<Unit, Unit> LightCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleAdvancedSettingsCommand { get; }

    // Internal job state

    private readonly Stopwatch _jobStopwatch = new();
    /// <summary>
    /// Times each mark: it is restarted after every MarkNextAsync, so the first layer's time also
    /// includes any surface clean.
    /// </summary>
    private readonly Stopwatch _layerStopwatch = new();
    /// <summary>
    /// A new timer is created per run to refresh ElapsedTime every 500 ms. It is disposed and
    /// nulled in StartJob's finally block.
    /// </summary>
    private System.Timers.Timer? _clockTimer;
    /// <summary>
    /// Exists only while StartJob runs; CancelJob treats null as no job running.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Count 1 means the job may run and 0 means it is paused. The layer loop takes and immediately
    /// returns the slot, so it blocks only while PauseJob holds it.
    /// </summary>
    private readonly SemaphoreSlim _pauseGate = new(1, 1);
    /// <summary>
    /// Tells a user cancel apart from other cancellations. When false, StartJob reports the
    /// cancellation as a pause and keeps StartFromLayer so the next run can continue.
    /// </summary>
    private bool _cancelledByUser;

    private const int PollIntervalMs = 300;
    /// <summary>
    /// At a 300 ms poll this allows about 17 status reads while waiting for marking to start. The
    /// 600 000 ms idle limit allows about 2000 reads. Only the delays are counted, so the real wait
    /// also includes the time of each status call.
    /// </summary>
    private const int WaitForBusyTimeoutMs = 5_000;
    private const int WaitForIdleTimeoutMs = 600_000;
    private const int MotorSettleDelayMs = 200;

    public Engraving3DViewModel(IZipDialogService zipDialogService, ISession? session = null)
    {
        LoadedFileName = "Nenhum arquivo carregado";
        StatusText = "Aguardando inicio...";
        ElapsedTime = "00:00:00";
        LayerTime = "--";

        _zipDialogService = zipDialogService;
        Session = session;

        // Follows Session.Controller. Each GalvoController switches to its own status stream, and
        // any other controller gives false. Switch drops the previous controller's subscription,
        // and results are delivered on the UI scheduler so command enablement updates there.
        CanControl = this
            .WhenAnyValue(x => x.Session!.Controller)
            .Select(controller =>
                controller is GalvoController galvoController
                    ? galvoController.States
                        .WhenAnyValue(s => s.CurrentStatus)
                        .Select(GalvoMachineStates.IsConnected)
                    : Observable.Return(false))
            .Switch()
            .DistinctUntilChanged()
            .ObserveOn(RxApp.MainThreadScheduler);

        LoadZipCommand = ReactiveCommand.CreateFromTask(LoadZip);
        // Start and Light are enabled only while CanControl is true. Pause, Resume and Cancel are
        // always enabled and check the job state themselves.
        StartCommand = ReactiveCommand.CreateFromTask(StartJob, CanControl);
        PauseCommand = ReactiveCommand.Create(PauseJob);
        ResumeCommand = ReactiveCommand.Create(ResumeJob);
        CancelCommand = ReactiveCommand.Create(CancelJob);
        LightCommand = ReactiveCommand.CreateFromTask(Light, CanControl);
        ToggleAdvancedSettingsCommand = ReactiveCommand.Create(() => { ShowAdvancedSettings = !ShowAdvancedSettings; });

        // Notify dependent properties when state changes
        this.WhenAnyValue(x => x.IsRunning, x => x.IsPaused, x => x.IsLightRunning)
            .Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(ShowPauseButton));
                this.RaisePropertyChanged(nameof(ShowCancelButton));
            });
        this.WhenAnyValue(x => x.ShowAdvancedSettings)
            .Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(AdvancedSettingsButtonText));
            });

        StepRiseIndex = 0;
    }

    // Logging

    private void AddLog(string msg)
    {
        // The timestamp is taken on the calling thread, then posted, so AddLog can be called from
        // timer and background continuations. The newest entry goes first, the 201st (oldest) is
        // dropped, and StatusText gets the message without its timestamp.
        var line = $"[{DateTime.Now:HH:mm:ss}] {msg}";
        Dispatcher.UIThread.Post(() =>
        {
            StatusLog.Insert(0, line);
            if (StatusLog.Count > 200)
                StatusLog.RemoveAt(StatusLog.Count - 1);
            StatusText = msg;
        });
    }

    // Machine helpers

    /// <summary>
    /// Returns true when a machine is connected and operational.
    /// </summary>
    private bool IsMachineConnected =>
        Api is not null && Connection is not null &&
        Controller is not null &&
        GalvoMachineStates.IsConnected(Controller.States.CurrentStatus);

    /// <summary>
    /// Executes a machine operation with standardized error handling: a failure is shown in the
    /// error dialog and false is returned.
    /// </summary>
    private async Task<bool> ExecuteWithMachineCheck(Func<GalvoApi, Task> action, string errorContext)
    {
        // Api is read once so the same instance that passed the check is handed to the action.
        var api = Api;
        if (api is null || !IsMachineConnected)
        {
            ErrorDialog.Message = "Nenhuma maquina conectada.";
            ErrorDialog.Open();
            return false;
        }

        // Exceptions from the action become the error dialog; callers only see false.
        try
        {
            await action(api);
            return true;
        }
        catch (Exception ex)
        {
            ErrorDialog.Message = $"Erro ao executar {errorContext}:\n{ex.Message}";
            ErrorDialog.Open();
            return false;
        }
    }

    /// <summary>
    /// Ensures the machine is connected. Shows error and returns false if not.
    /// </summary>
    private async Task<bool> EnsureMachineConnected()
    {
        if (!IsMachineConnected)
        {
            ErrorDialog.Message = "Nenhuma maquina conectada.";
            ErrorDialog.Open();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Ensures the machine parameters are set before job execution.
    /// </summary>
    private async Task<bool> EnsureMachineInitializedAsync(MachineParameters machineParams)
    {
        // Sends the given parameters through ExecuteWithMachineCheck, so a failure opens the error
        // dialog and returns false.
        return await ExecuteWithMachineCheck(api => api.SetParametersAsync(machineParams),
            "SetParametersAsync");
    }

    private async Task LoadZip()
    {
        // A null result means the picker was dismissed, and nothing is changed.
        var file = await _zipDialogService.OpenZipPickerAsync();
        if (file is null) return;

        try
        {
            var importFolder = CaminhosDiretorios.GCode3D;

            // The whole import folder is replaced so files from an earlier ZIP cannot be picked up
            // as layers, and the extraction does not find existing entries.
            if (Directory.Exists(importFolder))
                Directory.Delete(importFolder, true);

            Directory.CreateDirectory(importFolder);
            ZipFile.ExtractToDirectory(file.Path.LocalPath, importFolder);

            var paramJson = Path.Combine(importFolder, "parametros.json");

            if (!File.Exists(paramJson))
                throw new FileNotFoundException("parametros.json nao encontrado no ZIP.", paramJson);

            // A JSON body of literal null deserializes to null and is turned into an error here.
            // The catch below reports it like any other load failure.
            var configObj = JsonConvert.DeserializeObject<Job3DConfig>(File.ReadAllText(paramJson))
                            ?? throw new InvalidDataException("Falha ao desserializar parametros.json.");

            Power = configObj.Power;
            MarkSpeed = configObj.MarkSpeed;
            Frequency = configObj.Frequency;
            StepRiseEveryXLayers = configObj.StepRiseEveryXLayers;
            LineSpacing = configObj.LineSpacing;
            // Set after the other values; the setter also moves the dropdown to the nearest listed
            // option.
            StepRiseMM = configObj.StepRiseMM;
            // Zero or negative end values turn the ramp off: e.g. Power 40 with PowerEnd 0 gives
            // 40 on every layer.
            PowerEnd = configObj.PowerEnd > 0 ? configObj.PowerEnd : configObj.Power;
            SpeedEnd = configObj.SpeedEnd > 0 ? configObj.SpeedEnd : configObj.MarkSpeed;
            // Written to the field instead of through RampModeIndex, so a mode outside the list is
            // kept and runs as linear. The two notifications are therefore raised by hand.
            _rampMode = configObj.RampMode?.ToLowerInvariant() ?? "linear";
            this.RaisePropertyChanged(nameof(RampModeIndex));
            this.RaisePropertyChanged(nameof(RampModeDescription));
            // Only "down", in any letter case, selects index 1. A null or any other value means
            // up.
            StepDirectionIndex = string.Equals(configObj.ZDirection, "down", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            EnableCleanPass = configObj.EnableCleanPass;
            CleanPower = configObj.CleanPower > 0 ? configObj.CleanPower : 15;
            CleanSpeed = configObj.CleanSpeed > 0 ? configObj.CleanSpeed : 3000;
            // Unlike power and speed, a zero frequency or line spacing keeps whatever value was
            // already set instead of reverting to the default.
            if (configObj.CleanFrequency > 0) CleanFrequency = configObj.CleanFrequency;
            if (configObj.CleanLineSpacing > 0) CleanLineSpacing = configObj.CleanLineSpacing;
            CleanRepetitions = Math.Max(1, configObj.CleanRepetitions);
            _cleanMode = configObj.CleanMode?.ToLowerInvariant() ?? "last";
            if (configObj.CleanEveryXLayers > 0) CleanEveryXLayers = configObj.CleanEveryXLayers;
            EnableSurfaceClean = configObj.EnableSurfaceClean;
            SurfaceCleanPower = configObj.SurfaceCleanPower > 0 ? configObj.SurfaceCleanPower : 60;
            SurfaceCleanSpeed = configObj.SurfaceCleanSpeed > 0 ? configObj.SurfaceCleanSpeed : 1500;
            SurfaceCleanRepetitions = Math.Max(1, configObj.SurfaceCleanRepetitions);
            var cleanPath = Path.Combine(importFolder, "clean.gcode");
            // Null when the ZIP has no clean.gcode. Surface clean is then skipped, and "file"
            // clean mode falls back to the last layer.
            CleanGCodePath = File.Exists(cleanPath) ? cleanPath : null;

            // Layers are every top-level .gcode file except light and clean, ordered by full path
            // as strings. For that reason "layer10" comes before "layer2" unless the names are
            // zero-padded.
            var layers = Directory.GetFiles(importFolder, "*.gcode")
                .Where(f => !Path.GetFileName(f).Equals("light.gcode", StringComparison.OrdinalIgnoreCase)
                            && !Path.GetFileName(f).Equals("clean.gcode", StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x)
                .ToList();

            GCodeLayers.Clear();
            foreach (var l in layers)
                GCodeLayers.Add(l);

            TotalLayers = GCodeLayers.Count;
            CurrentFrame = 0;
            StartFromLayer = 0;
            ProgressPercent = 0;
            LoadedFileName = System.IO.Path.GetFileName(file.Path.LocalPath);

            var lightPath = Path.Combine(importFolder, "light.gcode");
            // Without light.gcode, Light traces the first layer. The path is null when there are
            // no layers either.
            LightGCodePath = File.Exists(lightPath) ? lightPath : GCodeLayers.FirstOrDefault();

            this.RaisePropertyChanged(nameof(HasLayers));

            AddLog($"{TotalLayers} camadas carregadas. Rampa Power {Power}->{PowerEnd}, Speed {MarkSpeed}->{SpeedEnd}. Z: {configObj.ZDirection}");
            if (EnableSurfaceClean)
            {
                AddLog($"Surface clean ativo: {SurfaceCleanPower}% @ {SurfaceCleanSpeed} mm/s x {SurfaceCleanRepetitions}");
            }
        }
        catch (Exception ex)
        {
            ErrorDialog.Message = $"Erro ao carregar ZIP:\n{ex.Message}";
            ErrorDialog.Open();
        }
    }

    // Job execution

    private async Task StartJob()
    {
        // StartJob validates, configures the machine, then runs the layer loop. Every exit path
        // goes through the finally block, which resets the run state.
        if (GCodeLayers.Count == 0)
        {
            ErrorDialog.Message = "Nenhuma camada carregada. Carregue um arquivo .zip primeiro.";
            ErrorDialog.Open();
            return;
        }

        // Check machine is connected
        if (!await EnsureMachineConnected())
            return;

        // Set parameters before starting job
        var initialParams = BuildMachineParameters(0);
        if (!await EnsureMachineInitializedAsync(initialParams))
            return;

        // Clears the queue so entries from an earlier run do not remain, then adds every layer in
        // list order.
        Api!.ClearFilesToMarkQueue();

        // Layers are queued without parameters, so marking one does not send the layer-0 values
        // again: per-layer power and speed are sent separately inside the loop.
        foreach (var gcode in GCodeLayers)
            Api!.AddFileToMarkQueue(gcode);

        AddLog($"{GCodeLayers.Count} camadas enfileiradas. Iniciando job...");
        // Z moves go over Bluetooth only for whole-millimetre steps of 1 or more, and only when
        // the controller model has an ESP. Fractional steps use the stepper configured below.
        var useBluetoothZMovement = IsBluetoothZStep(StepRiseMM) && (Controller == null || GalvoMachineCapabilities.HasEsp(Controller.Model));

        // The fractional step is configured once before the loop. A failure is only logged, and
        // the job still starts.
        if (StepRiseMM > 0 && !useBluetoothZMovement)
        {
            try
            {
                await Api!.SetMotorStepAsync(StepRiseMM);
                AddLog($"Passo fracionário configurado via 2 pinos: {StepRiseMM} mm");
            }
            catch (Exception ex)
            {
                AddLog($"Aviso: falha ao configurar passo ({ex.Message}) - continuando");
            }
        }
        else if (useBluetoothZMovement)
        {
            AddLog($"Movimento Z direto via Bluetooth: {StepRiseMM} mm");
        }

        // A new token source is created for each run. The user-cancel flag is reset so an earlier
        // cancel does not affect this run.
        _cts = new CancellationTokenSource();
        _cancelledByUser = false;
        IsRunning = true;
        IsPaused = false;

        _jobStopwatch.Restart();
        _layerStopwatch.Restart();
        ElapsedTime = "00:00:00";
        LayerTime = "--";

        _clockTimer = new System.Timers.Timer(500);
        // The timer fires on a thread-pool thread, so the update is posted to the UI thread.
        _clockTimer.Elapsed += (_, _) =>
            Dispatcher.UIThread.Post(() => ElapsedTime = _jobStopwatch.Elapsed.ToString(@"hh\:mm\:ss"));
        _clockTimer.Start();

        // Clamps the resume point to a valid layer index: 12 with 10 layers gives 9, and a
        // negative value gives 0.
        var startIndex = Math.Max(0, Math.Min(StartFromLayer, GCodeLayers.Count - 1));
        CurrentFrame = startIndex;
        // For example, resuming at layer 3 of 10 starts the bar at 30%.
        ProgressPercent = (double)startIndex / TotalLayers * 100;

        // Reset the gate for a new (or resumed) execution
        if (_pauseGate.CurrentCount == 0) _pauseGate.Release();

        var token = _cts.Token;

        // Tracks the power and speed last sent, so the loop sends parameters only when the ramp
        // changes them.
        var lastAppliedPower = (int)initialParams.Controller.Power.GetValueOrDefault();
        var lastAppliedSpeed = (int)initialParams.Controller.MarkSpeed.GetValueOrDefault();
        CurrentPower = lastAppliedPower;
        CurrentSpeed = lastAppliedSpeed;

        try
        {
            // ◉ Surface clean: corre uma passada rapida ANTES do engraving
            if (EnableSurfaceClean)
            {
                // The surface clean leaves its own parameters on the machine, so the layer-0
                // parameters are sent again afterwards.
                token.ThrowIfCancellationRequested();
                AddLog("Iniciando surface clean antes da gravacao...");
                await ExecuteSurfaceCleanPassAsync(token);
                
                // Restaurar parametros de engraving apos surface clean
                await Api!.SetParametersAsync(initialParams);
                CurrentPower = lastAppliedPower;
                CurrentSpeed = lastAppliedSpeed;
                AddLog("Surface clean concluido. Iniciando gravacao...");
            }

            for (int i = startIndex; i < GCodeLayers.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                // Passes straight through when not paused. The wait takes the token, and CancelJob
                // also releases the gate, so a cancel during a pause ends the wait.
                await _pauseGate.WaitAsync(token);
                _pauseGate.Release();
                token.ThrowIfCancellationRequested();

                var layerParams = BuildMachineParameters(i);

                var newPower = (int)layerParams.Controller.Power.GetValueOrDefault();
                var newSpeed = (int)layerParams.Controller.MarkSpeed.GetValueOrDefault();
                // For example, a linear ramp from 40 to 20 over 11 layers drops power by 2 per
                // layer and sends on every layer. With no ramp at all, nothing is sent inside the
                // loop.
                if (newPower != lastAppliedPower || newSpeed != lastAppliedSpeed)
                {
                    await Api!.SetParametersAsync(layerParams);
                    lastAppliedPower = newPower;
                    lastAppliedSpeed = newSpeed;
                    CurrentPower = newPower;
                    CurrentSpeed = newSpeed;
                    AddLog($"Parametros -> Potencia: {newPower}%  Velocidade: {newSpeed}");
                }

                // If the queue runs out before the list, the loop ends early but the final clean
                // pass still runs.
                if (Api.IsFilesToMarkQueueEmpty())
                {
                    AddLog("Fila vazia antes do esperado.");
                    break;
                }

                await Api.MarkNextAsync();

                var elapsed = _layerStopwatch.Elapsed;
                // At 60 seconds or more this shows mm:ss, so hours are dropped. Below that it
                // shows one decimal, e.g. 12.3s.
                LayerTime = elapsed.TotalSeconds >= 60
                    ? elapsed.ToString(@"mm\:ss")
                    : $"{elapsed.TotalSeconds:F1}s";
                _layerStopwatch.Restart();

                CurrentFrame = i + 1;
                ProgressPercent = (double)CurrentFrame / TotalLayers * 100;
                // Advances the resume point so a pause, error or non-user cancel can continue at
                // the next layer. It returns to 0 after the last layer.
                StartFromLayer = CurrentFrame < TotalLayers ? CurrentFrame : 0;

                // Logs the first layer, every fifth layer and the last layer.
                if (CurrentFrame == 1 || CurrentFrame % 5 == 0 || CurrentFrame == TotalLayers)
                    AddLog($"Camada {CurrentFrame}/{TotalLayers} concluida ({ProgressPercent:F0}%)");

                // Steps after every Nth layer but never after the last. For example, N=3 with 10
                // layers moves after layers 3, 6 and 9.
                if (StepRiseEveryXLayers > 0 && (i + 1) % StepRiseEveryXLayers == 0 && i + 1 < TotalLayers)
                {
                    token.ThrowIfCancellationRequested();
                    var direction = StepSign > 0 ? "up" : "down";
                    AddLog($"Movendo {direction}: {StepRiseMM} mm apos camada {i + 1}");
                    if (useBluetoothZMovement)
                    {
                        // Bluetooth moves carry the distance. The stepper path moves by the step
                        // set earlier with SetMotorStepAsync.
                        await Api.MoveZAsync(direction, StepRiseMM);
                    }
                    else
                    {
                        await Api.MoveMotorAsync(direction);
                    }
                    // The settle delay takes the token, so a cancel also interrupts it.
                    await Task.Delay(MotorSettleDelayMs, token);
                }

                // Same pattern as the Z step: CleanEveryXLayers 4 with 10 layers cleans after
                // layers 4 and 8, and the final clean follows the loop. The layer parameters are
                // resent afterwards because the clean pass replaced them.
                if (EnableCleanPass && CleanEveryXLayers > 0
                    && (i + 1) % CleanEveryXLayers == 0
                    && i + 1 < TotalLayers)
                {
                    token.ThrowIfCancellationRequested();
                    AddLog($"Clean intermediario apos camada {i + 1}...");
                    await ExecuteCleanPassAsync(token);
                    await Api.SetParametersAsync(layerParams);
                    CurrentPower = newPower;
                    CurrentSpeed = newSpeed;
                }
            }

            // Reset before the final clean, so a complete run always leaves the next start at
            // layer 0.
            StartFromLayer = 0;

            if (EnableCleanPass)
                await ExecuteCleanPassAsync(token);

            AddLog($"Job finalizado com sucesso. Tempo total: {_jobStopwatch.Elapsed:hh\\:mm\\:ss}");
        }
        catch (OperationCanceledException)
        {
            if (_cancelledByUser)
            {
                StartFromLayer = 0;
                AddLog($"Job cancelado pelo usuario. Tempo decorrido: {_jobStopwatch.Elapsed:hh\\:mm\\:ss}. Proxima execucao inicia da camada 0.");
            }
            else
            {
                // Any cancellation not flagged by CancelJob is reported as a pause, and
                // StartFromLayer keeps the next layer to run.
                AddLog($"Job pausado na camada {CurrentFrame}. Tempo decorrido: {_jobStopwatch.Elapsed:hh\\:mm\\:ss}");
            }
        }
        catch (Exception ex)
        {
            // On an error, StartFromLayer still points just past the last completed layer.
            AddLog($"Erro na camada {CurrentFrame}: {ex.Message}");
            ErrorDialog.Message = $"Erro na camada {CurrentFrame}:\n{ex.Message}";
            ErrorDialog.Open();
        }
        finally
        {
            // The token source is disposed and nulled here so a later CancelJob sees no running
            // job.
            _clockTimer?.Stop();
            _clockTimer?.Dispose();
            _clockTimer = null;
            _jobStopwatch.Stop();
            IsRunning = false;
            IsPaused = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>Step values >= 1mm are Bluetooth commands, < 1mm are 2-pin stepper.</summary>
    private static bool IsBluetoothZStep(float stepMm) =>
        stepMm >= 1f && Math.Abs(stepMm - MathF.Round(stepMm)) < 0.0001f;


    /// <summary>
    /// The caller must resend layer parameters afterwards, because this pass leaves the clean
    /// parameters on the machine.
    /// </summary>
    private async Task ExecuteCleanPassAsync(CancellationToken ct)
    {
        // Uses clean.gcode only in "file" mode when it exists; otherwise it uses the last layer
        // file, or returns early when there are no layers.
        var gcodeToClean = _cleanMode == "file" && !string.IsNullOrWhiteSpace(CleanGCodePath)
            ? CleanGCodePath
            : GCodeLayers.Count > 0 ? GCodeLayers[^1] : null;

        if (string.IsNullOrWhiteSpace(gcodeToClean))
        {
            AddLog("Clean pass sem arquivo. Ignorando.");
            return;
        }

        var cleanParams = BuildCleanParameters();
        await Api!.SetParametersAsync(cleanParams);

        for (int rep = 0; rep < CleanRepetitions; rep++)
        {
            ct.ThrowIfCancellationRequested();
            Api.SetGCodePath(gcodeToClean);
            await Api.ExecuteMarkAsync();
            // Waiting for idle between repetitions keeps the next mark from starting while the
            // previous one is still running.
            await WaitForMachineIdleAsync(ct);
            AddLog($"Clean pass {rep + 1}/{CleanRepetitions} concluido.");
        }
    }

    /// <summary>
    /// Executa o surface clean usando clean.gcode do ZIP com parametros de superficie.
    /// Corre ANTES da gravacao para nivelar o material.
    /// </summary>
    private async Task ExecuteSurfaceCleanPassAsync(CancellationToken ct)
    {
        // Unlike the clean pass, there is no fallback to a layer file; the surface clean is simply
        // skipped.
        if (string.IsNullOrWhiteSpace(CleanGCodePath))
        {
            AddLog("Surface clean: clean.gcode nao encontrado no ZIP. Ignorando.");
            return;
        }

        var surfaceParams = BuildSurfaceCleanParameters();
        await Api!.SetParametersAsync(surfaceParams);

        for (int rep = 0; rep < SurfaceCleanRepetitions; rep++)
        {
            ct.ThrowIfCancellationRequested();
            Api.SetGCodePath(CleanGCodePath);
            await Api.ExecuteMarkAsync();
            await WaitForMachineIdleAsync(ct);
            AddLog($"Surface clean {rep + 1}/{SurfaceCleanRepetitions} concluido.");
        }
    }

    private async Task Light()
    {
        // Check machine is connected
        if (!await EnsureMachineConnected())
            return;

        // Null only when the ZIP had no light.gcode and no layers, or before any load.
        if (LightGCodePath is null)
        {
            ErrorDialog.Message = "Nenhum Trabalho de light disponivel.";
            ErrorDialog.Open();
            return;
        }

        try
        {
            // Reset so a cancel from an earlier run does not hide the completion message.
            // CancelJob accepts a cancel while IsLightRunning is true.
            _cancelledByUser = false;
            IsLightRunning = true;

            var initialParams = BuildMachineParameters(0);
            // Stops at the first failing step. ExecuteWithMachineCheck has already shown that
            // step's error, and the finally block still clears IsLightRunning.
            if (!await EnsureMachineInitializedAsync(initialParams)
                || !await ExecuteWithMachineCheck(api => api.SetGCodePathAsync(LightGCodePath), "SetGCodePath")
                || !await ExecuteWithMachineCheck(async api => await api.ExecuteLightAsync(), "ExecuteLightAsync"))
                return;
            if (!_cancelledByUser)
                AddLog("Light concluido.");
        }
        catch (Exception ex)
        {
            ErrorDialog.Message = $"Erro ao executar Light:\n{ex.Message}";
            ErrorDialog.Open();
        }
        finally
        {
            IsLightRunning = false;
        }
    }

    private void PauseJob()
    {
        if (!IsRunning || IsPaused) return;
        // Takes the gate slot without blocking, so the loop stops before its next layer. The mark
        // already in progress is not interrupted.
        if (_pauseGate.CurrentCount > 0) _pauseGate.Wait(0);
        IsPaused = true;
        AddLog($"Job pausado na camada {CurrentFrame}.");
    }

    private void ResumeJob()
    {
        if (!IsRunning || !IsPaused) return;
        // Returns the slot PauseJob took, letting the waiting loop continue.
        _pauseGate.Release();
        IsPaused = false;
        AddLog("Job retomado.");
    }

    private void CancelJob()
    {
        // Nothing happens unless a job or light run is active.
        if (_cts is null && !IsLightRunning) return;
        _cancelledByUser = true;
        // Wakes a paused loop so it sees the cancellation instead of staying blocked.
        if (_pauseGate.CurrentCount == 0) _pauseGate.Release();
        _cts?.Cancel();
        // The stop request is started but not awaited, so CancelJob returns at once.
        Api?.StopExecutionAsync();
        AddLog("Cancelamento solicitado - proxima execucao inicia da camada 0.");
    }

    // Machine helpers

    /// <summary>
    /// Polls GetMachineStatusAsync until the machine reaches IDLE or times out.
    /// </summary>
    private async Task WaitForMachineIdleAsync(CancellationToken ct)
    {
        // Two phases: first wait for MARKING, so an IDLE reading taken before marking starts is
        // not mistaken for completion, then wait for IDLE. If marking is not seen within the first
        // timeout, it moves on to the second phase. When the second timeout expires, it returns
        // without an error.
        var elapsed = 0;

        // Wait until the machine starts marking
        while (elapsed < WaitForBusyTimeoutMs)
        {
            ct.ThrowIfCancellationRequested();

            var status = await Api!.GetMachineStatusAsync();
            if (status.Status == GalvoGarritixDLL.Models.MachineStatus.MachineStatusEnum.MARKING)
                break;

            await Task.Delay(PollIntervalMs, ct);
            elapsed += PollIntervalMs;
        }

        // Wait for the machine to return to IDLE
        elapsed = 0;
        while (elapsed < WaitForIdleTimeoutMs)
        {
            ct.ThrowIfCancellationRequested();

            var status = await Api!.GetMachineStatusAsync();
            if (status.Status == GalvoGarritixDLL.Models.MachineStatus.MachineStatusEnum.IDLE)
                return;

            await Task.Delay(PollIntervalMs, ct);
            elapsed += PollIntervalMs;
        }
    }

    // Parameters

    private MachineParameters BuildMachineParameters(int layerIndex = 0)
    {
        var ctrl = UserSettings.ControllerSettings ?? new ControllerSettings();
        // t runs from 0 on the first layer to 1 on the last, and a single-layer job stays at the
        // start values. Example: Power 80, PowerEnd 20, 11 layers, layer 5: t=0.5, so linear gives
        // 20+60×0.5=50 and quadratic (eased 0.25) gives 20+60×0.75=65.
        var totalForRamp = Math.Max(TotalLayers - 1, 1);
        var t = (float)layerIndex / totalForRamp;
        var eased = ApplyRamp(t);
        var inverse = 1f - eased;
        return new MachineParameters
        {
            Controller = new ControllerParameters
            {
                Power = (int)Math.Clamp(Math.Round(PowerEnd + ((Power - PowerEnd) * inverse)), 1, 100),
                MarkSpeed = (int)Math.Clamp(Math.Round(MarkSpeed + ((SpeedEnd - MarkSpeed) * eased)), 1, int.MaxValue),
                Frequency = Frequency,
            }
        };
    }

    /// <summary>
    /// Clamps power to 1..100 and speed and frequency to at least 1, with no ramp.
    /// </summary>
    private MachineParameters BuildCleanParameters() => new()
    {
        Controller = new ControllerParameters
        {
            Power = Math.Clamp(CleanPower, 1, 100),
            MarkSpeed = Math.Clamp(CleanSpeed, 1, int.MaxValue),
            Frequency = Math.Clamp(CleanFrequency, 1, int.MaxValue),
        }
    };

    /// <summary>
    /// Parametros do surface clean.
    /// Usado para nivelar/limpar a superficie antes da gravacao.
    /// </summary>
    private MachineParameters BuildSurfaceCleanParameters() => new()
    {
        Controller = new ControllerParameters
        {
            Power = Math.Clamp(SurfaceCleanPower, 1, 100),
            MarkSpeed = Math.Clamp(SurfaceCleanSpeed, 1, int.MaxValue),
            Frequency = 70,
        }
    };

    /// <summary>
    /// Each mode maps 0 to 0 and 1 to 1. At t=0.5, quadratic gives 0.25 and exponential about
    /// 0.378, so those modes hold values near the start longer and change them faster toward the
    /// last layers.
    /// </summary>
    private float ApplyRamp(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return _rampMode switch
        {
            "quadratic" => t * t,
            "exponential" => (float)((Math.Exp(t) - 1d) / (Math.E - 1d)),
            _ => t
        };
    }
}
