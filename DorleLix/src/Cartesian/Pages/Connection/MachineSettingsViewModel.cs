/*
 * Backs the machine settings page for a Cartesian controller. LoadForMachineAsync binds the view
 * model to the session's CartesianController: it copies capabilities, actuator, sensor and Wi-Fi
 * values into reactive properties and keeps them current through subscriptions held in
 * _machineSubscriptions, which Reset or the next load disposes. User edits go back out through
 * commands that call ICartesianApi or send raw firmware commands, while incoming connection
 * messages feed both the terminal log and the GRBL parameter list. Wi-Fi changes use ESP-prefixed
 * commands, with a polling confirmation path for LandeVoApi controllers. A machine test catalog is
 * built from the capabilities and handed to a MachineTestSuiteViewModel, gated by the
 * safety-blocking state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive.Disposables;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using DorleLix.Modules.Cartesian.Services.Machine;
using DorleLix.Modules.Cartesian.Services.Machine.Api;
using DorleLix.Modules.Cartesian.Services.Machine.Context;
using DorleLix.Modules.Cartesian.Services.Machine.Utils;
using static DorleLix.Modules.Cartesian.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Components.MachineTests;
using DorleLix.Modules.Shared.Components.Terminal;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.Machine.Connection;
using DorleLix.Modules.Shared.Services.Machine.Discovery;
using DorleLix.Modules.Shared.Services.Machine.Grbl;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Cartesian.Pages.Connection;

/// <summary>
/// Per-machine values are cleared both at the start of LoadForMachineAsync and in Reset, so one
/// instance can serve one machine after another.
/// </summary>
public class MachineSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Id under which BuildTestCatalog registers the mechanical test.
    /// </summary>
    const string MechanicalTestId = "movimentacao.mecanico";

    // O bloqueio de segurança vem do estado da máquina.
    static bool IsSafetyBlockingState(MachineState state) => MachineTestRunner.IsSafetyBlockingState(state);

    /// <summary>
    /// Source of the active controller. Commands that talk to the machine read _session.Controller
    /// again on each run and return early unless it is a CartesianController.
    /// </summary>
    readonly ISession _session;
    readonly IFileDialogService _fileDialogService;
    readonly AccountViewModel _account;
    /// <summary>
    /// Mirrors the account's "testes-automatizados" feature into CanAccessTests.
    /// </summary>
    readonly ObservableAsPropertyHelper<bool> _canAccessTests;
    /// <summary>
    /// Raised with user-facing messages. The invoke is null-conditional, so nothing happens when no
    /// handler is attached.
    /// </summary>
    public event Action<string>? ToastRequested;
    /// <summary>
    /// Raised by the mechanical test with the full path of the test file to open.
    /// </summary>
    public event Action<string>? OpenTestFileRequested;
    /// <summary>
    /// Runs after BackToMachineListAsync has saved the settings.
    /// </summary>
    readonly Action _backToMachineList;
    /// <summary>
    /// Holds every subscription made in LoadForMachineAsync. Disposing it detaches the view model
    /// from the previous machine's context and connection.
    /// </summary>
    CompositeDisposable? _machineSubscriptions;
    /// <summary>
    /// True only while a value reported by the machine is being written into the cooler PWM
    /// properties. The constructor's pipelines skip those writes, so machine values are not sent
    /// back to the machine.
    /// </summary>
    bool _isSyncingActuatorsFromMachine;
    [Reactive] public bool IsLoading { get; set; }
    [Reactive] public string LoadingMessage { get; set; } = "Carregando configurações...";
    [Reactive] public int SelectedSettingsTabIndex { get; set; }
    [Reactive] public string SelectedMachineName { get; set; } = "Máquina";
    /// <summary>
    /// Replaced by the context's capabilities on load and by a fresh default on Reset.
    /// BuildTestCatalog and SaveSettingsAsync read it to decide what to include.
    /// </summary>
    [Reactive] public MachineCapabilities Capabilities { get; set; } = new();
    public CartesianWorkArea WorkArea => CartesianWorkArea.Instance;
    [Reactive] public bool AutomaticHomingEnabled { get; set; } = false;
    /// <summary>
    /// Null means no value is known, and SaveSpindleSpeedCoefficient then sends nothing.
    /// </summary>
    [Reactive] public float? SpindleSpeedCoefficient { get; set; }
    /// <summary>
    /// Job and idle PWM for the cooler/pointer keep these defaults until the machine's values
    /// arrive. A user change is sent 200 ms after the last edit.
    /// </summary>
    [Reactive] public int CoolerPointerPwmJob { get; set; } = 100;
    [Reactive] public int CoolerPointerPwmIdle { get; set; } = 40;
    [Reactive] public bool MistOn { get; set; }
    [Reactive] public int MistPwmFadeDuration { get; set; } = 2000;
    [Reactive] public bool AreMotorsLocked { get; set; }
    [Reactive] public bool IsCoolerPointerInJobMode { get; set; }
    /// <summary>
    /// Null until the machine reports it. SaveAimLaserPower skips null and clamps negative values
    /// to zero.
    /// </summary>
    [Reactive] public int? AimLaserPower { get; set; }
    /// <summary>
    /// Taken from the context's actuators on load. Its IsApplying flag disables
    /// SaveSettingsCommand.
    /// </summary>
    [Reactive] public RotaryAxisConfiguration? RotaryAxis { get; set; }
    [Reactive] public string AimLaserPowerLabel { get; set; } = "Potência do laser da mira";
    /// <summary>
    /// Sensor readings already formatted for display. They start as "--" and are replaced by
    /// SensorDisplayFormatter output once subscriptions run.
    /// </summary>
    [Reactive] public string Therm { get; set; } = "--";
    [Reactive] public string Level { get; set; } = "--";
    [Reactive] public string Flowrate { get; set; } = "--";
    /// <summary>
    /// Filled line by line by TryParseSingleGrblLine as "$N=value" replies arrive, and cleared
    /// before each $$ request.
    /// </summary>
    public ObservableCollection<GrblSetting> GrblSettings { get; } = [];
    [Reactive] public bool IsLoadingGrbl { get; set; }
    [Reactive] public string WifiSsid { get; set; } = string.Empty;
    [Reactive] public string WifiPassword { get; set; } = string.Empty;
    [Reactive] public bool IsApplyingWifi { get; set; }
    [Reactive] public bool IsLoadingWifiNetworks { get; set; }
    public ObservableCollection<WifiNetwork> WifiNetworks { get; } = [];
    [Reactive] public WifiNetwork? SelectedWifiNetwork { get; set; }
    /// <summary>
    /// Display text: "--" when unknown, the SSID from machine info, or "ssid · ip" after a
    /// LandeVoApi status query.
    /// </summary>
    [Reactive] public string CurrentWifiSsid { get; set; } = "--";
    [Reactive] public string FirmwareVersion { get; set; } = "--";
    [Reactive] public bool IsLegacyFirmware { get; set; }
    /// <summary>
    /// Drives IsWifiModeSta and IsWifiModeAp.
    /// </summary>
    [Reactive] public WifiRadioMode CurrentWifiMode { get; set; } = WifiRadioMode.Unknown;
    [Reactive] public bool IsLoadingWifiStatus { get; set; }
    readonly ObservableAsPropertyHelper<bool> _isWifiModeSta;
    public bool IsWifiModeSta => _isWifiModeSta.Value;
    readonly ObservableAsPropertyHelper<bool> _isWifiModeAp;
    public bool IsWifiModeAp => _isWifiModeAp.Value;
    public TerminalLog Terminal { get; }
    [Reactive] public string TerminalInput { get; set; } = string.Empty;
    /// <summary>
    /// Opening of a status report ("&lt;" without "&gt;") waiting for its remainder; see
    /// EnqueueTerminalLine.
    /// </summary>
    string? _pendingTerminalFragment;
    public bool CanAccessTests => _canAccessTests.Value;
    public MachineTestSuiteViewModel TestSuite { get; }
    /// <summary>
    /// Follows the machine state. It disables the terminal send command and makes
    /// GetTestBlockingReason return a reason.
    /// </summary>
    [Reactive] public bool IsSafetyBlocked { get; set; }
    
    public ReactiveCommand<Unit, Unit> BackToMachineListCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveSettingsCommand { get; }
    public ReactiveCommand<Unit, Unit> ApplyWifiCommand { get; }
    public ReactiveCommand<Unit, Unit> ForgetWifiCommand { get; }
    public ReactiveCommand<Unit, Unit> RefreshWifiNetworksCommand { get; }
    public ReactiveCommand<Unit, Unit> RefreshWifiStatusCommand { get; }
    public ReactiveCommand<Unit, Unit> RefreshGrblCommand { get; }
    public ReactiveCommand<GrblSetting, Unit> SetGrblParameterCommand { get; }
    public ReactiveCommand<Unit, Unit> ImportGrblSettingsCommand { get; }
    public ReactiveCommand<Unit, Unit> ExportGrblSettingsCommand { get; }
    public ReactiveCommand<Unit, Unit> SendTerminalCommandCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleMotorsLockCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleCoolerPointerCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleMistCommand { get; }

    /// <summary>
    /// Creates the commands and the standing pipelines that live as long as the view model.
    /// Machine-specific subscriptions are made later, in LoadForMachineAsync.
    /// </summary>
    public MachineSettingsViewModel(
        ISession session,
        IFileDialogService fileDialogService,
        AccountViewModel account,
        Action backToMachineList)
    {
        _session = session;
        _fileDialogService = fileDialogService;
        _account = account;
        // The name lambda is evaluated each time it is called, so it reflects whichever machine is
        // selected at that moment rather than at construction.
        Terminal = new TerminalLog(TerminalLog.PickSavePathWith(fileDialogService), () => SelectedMachineName, 200000);
        Terminal.MessageRequested += msg => ToastRequested?.Invoke(msg);
        _canAccessTests = _account.WhenFeature("testes-automatizados").ToProperty(this, vm => vm.CanAccessTests);
        _backToMachineList = backToMachineList;
        // SaveSettingsCommand, and BackToMachineListAsync only through its own path, is held back
        // while the rotary axis reports that it is applying.
        var canModifyActuatorSettings = this.WhenAnyValue(vm => vm.RotaryAxis.IsApplying, applying => !applying);
        BackToMachineListCommand = ReactiveCommand.CreateFromTask(BackToMachineListAsync);
        SaveSettingsCommand = ReactiveCommand.CreateFromTask(
            SaveSettingsAsync,
            canModifyActuatorSettings);
        ApplyWifiCommand = ReactiveCommand.CreateFromTask(ApplyWifiAsync);
        ForgetWifiCommand = ReactiveCommand.CreateFromTask(ForgetWifiAsync);
        RefreshWifiNetworksCommand = ReactiveCommand.CreateFromTask(RefreshWifiNetworksAsync);
        RefreshWifiStatusCommand = ReactiveCommand.CreateFromTask(RefreshWifiStatusAsync);
        RefreshGrblCommand = ReactiveCommand.CreateFromTask(RequestGrblSettingsAsync);
        SetGrblParameterCommand = ReactiveCommand.CreateFromTask<GrblSetting>(SetGrblParameterAsync);
        ImportGrblSettingsCommand = ReactiveCommand.CreateFromTask(ImportGrblSettingsAsync);
        ExportGrblSettingsCommand = ReactiveCommand.CreateFromTask(ExportGrblSettingsAsync);
        // Terminal commands cannot be sent while the machine state is safety-blocking.
        var notSafetyBlocked = this.WhenAnyValue(vm => vm.IsSafetyBlocked, blocked => !blocked);
        SendTerminalCommandCommand = ReactiveCommand.Create(SendTerminalCommand, notSafetyBlocked);
        ToggleMotorsLockCommand = ReactiveCommand.CreateFromTask(ToggleMotorsLockAsync);
        ToggleCoolerPointerCommand = ReactiveCommand.Create(ToggleCoolerPointer);
        ToggleMistCommand = ReactiveCommand.Create(ToggleMist);
        // The suite gets its blocking check, report header and machine name as delegates into this
        // view model, so it always sees current values.
        TestSuite = new MachineTestSuiteViewModel(new MachineTestSuiteOptions
        {
            GetBlockingReason = GetTestBlockingReason,
            SafetyMessage = "Este e os próximos testes de movimentação/laser vão movimentar os eixos e/ou disparar o laser de mira. Certifique-se de que a área de trabalho está livre e de que você está usando proteção adequada. Deseja continuar?",
            MovementSectionNote = "Esses testes movimentam fisicamente os eixos e/ou disparam o laser de mira.",
            GetReportHeaderLines = GetTestReportHeaderLines,
            GetMachineName = () => SelectedMachineName,
            SaveReportAsync = MachineTestSuiteOptions.SaveWithFileDialog(fileDialogService),
            AppVersion = AppInfo.Version
        });
        // Picking a scanned network copies its SSID into the editable field. Clearing the
        // selection leaves the field as it was.
        this.WhenAnyValue(vm => vm.SelectedWifiNetwork)
            .Where(n => n is not null)
            .Subscribe(n => WifiSsid = n!.Ssid);
        // Both flags derive from CurrentWifiMode, so at most one of them is true at a time.
        _isWifiModeSta = this.WhenAnyValue(vm => vm.CurrentWifiMode)
            .Select(m => m == WifiRadioMode.Station)
            .ToProperty(this, vm => vm.IsWifiModeSta);
        _isWifiModeAp = this.WhenAnyValue(vm => vm.CurrentWifiMode)
            .Select(m => m == WifiRadioMode.AccessPoint)
            .ToProperty(this, vm => vm.IsWifiModeAp);
        // Skip(1) drops the value WhenAnyValue emits on subscription. The Where drops writes made
        // from the machine, and DistinctUntilChanged plus the 200 ms throttle mean that sliding
        // quickly through 40, 45 and 50 and stopping sends only 50.
        this.WhenAnyValue(vm => vm.CoolerPointerPwmJob)
            .Skip(1)
            .Where(_ => !_isSyncingActuatorsFromMachine)
            .DistinctUntilChanged()
            .Throttle(TimeSpan.FromMilliseconds(200), RxApp.MainThreadScheduler)
            .Subscribe(ApplyCoolerPointerPwmJob);
        // Same pipeline as the job PWM, feeding the idle PWM setter.
        this.WhenAnyValue(vm => vm.CoolerPointerPwmIdle)
            .Skip(1)
            .Where(_ => !_isSyncingActuatorsFromMachine)
            .DistinctUntilChanged()
            .Throttle(TimeSpan.FromMilliseconds(200), RxApp.MainThreadScheduler)
            .Subscribe(ApplyCoolerPointerPwmIdle);
    }

    /// <summary>
    /// Binds the view model to the session's current controller. Per-machine fields are cleared
    /// first. If the controller is not a CartesianController, the method returns with an empty
    /// subscription set and nothing bound.
    /// </summary>
    public async Task LoadForMachineAsync(DiscoveredMachine machine)
    {
        SelectedMachineName = machine.Name;
        AimLaserPower = null;
        SpindleSpeedCoefficient = null;
        AutomaticHomingEnabled = false;
        Terminal.Clear();
        _pendingTerminalFragment = null;
        GrblSettings.Clear();
        // The previous set is disposed before new subscriptions are added, so updates from an
        // earlier machine stop before this one's start.
        _machineSubscriptions?.Dispose();
        _machineSubscriptions = new CompositeDisposable();

        if (_session.Controller is not CartesianController cc) return;
        var context = cc.Context;
        Capabilities = context.Capabilities;
        RotaryAxis = context.Actuators.RotaryAxis;
        RotaryAxis.Prepare();
        // Built from the capabilities just copied, then rebuilt when machine info arrives.
        BuildTestCatalog();

        // Take(1) reacts only to the first time Wi-Fi settings are reported. Execute() returns a
        // cold observable, so the inner Subscribe calls are what start the scan and the status
        // refresh.
        context.Capabilities.WhenAnyValue(c => c.HasWifiSettings)
            .Where(hasWifiSettings => hasWifiSettings)
            .Take(1)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ =>
            {
                RefreshWifiNetworksCommand.Execute().Subscribe();
                RefreshWifiStatusCommand.Execute().Subscribe();
            })
            .DisposeWith(_machineSubscriptions);

        // Machine state changes are marshalled to the UI thread before they update
        // IsSafetyBlocked.
        context.States.WhenAnyValue(s => s.CurrentState)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(state => IsSafetyBlocked = IsSafetyBlockingState(state))
            .DisposeWith(_machineSubscriptions);

        context.Sensors.WhenAnyValue(s => s.Therm)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(v => Therm = SensorDisplayFormatter.FormatTemperature(v))
            .DisposeWith(_machineSubscriptions);
        context.Sensors.WhenAnyValue(s => s.Level)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(v => Level = SensorDisplayFormatter.FormatLevel(v))
            .DisposeWith(_machineSubscriptions);
        context.Sensors.WhenAnyValue(s => s.Flowrate)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(v => Flowrate = SensorDisplayFormatter.FormatFlowrate(v))
            .DisposeWith(_machineSubscriptions);

        // Initial values go through the FromMachine setters so the throttled pipelines do not send
        // them back to the machine.
        SetCoolerPointerPwmJobFromMachine(context.Actuators.CoolerPointerPwmJob);
        SetCoolerPointerPwmIdleFromMachine(context.Actuators.CoolerPointerPwmIdle);
        MistOn = context.Actuators.MistOn;
        MistPwmFadeDuration = context.Actuators.MistPwmFadeDuration;

        // Later actuator changes also pass through the FromMachine setters, including the changes
        // this class writes into the context itself.
        context.Actuators.WhenAnyValue(a => a.CoolerPointerPwmJob)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(SetCoolerPointerPwmJobFromMachine)
            .DisposeWith(_machineSubscriptions);
        context.Actuators.WhenAnyValue(a => a.CoolerPointerPwmIdle)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(SetCoolerPointerPwmIdleFromMachine)
            .DisposeWith(_machineSubscriptions);
        context.Actuators.WhenAnyValue(a => a.MistOn)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(v => MistOn = v)
            .DisposeWith(_machineSubscriptions);
        context.Actuators.WhenAnyValue(a => a.MotorsLocked)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(v => AreMotorsLocked = v)
            .DisposeWith(_machineSubscriptions);
        context.Actuators.WhenAnyValue(a => a.CoolerOn)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(v => IsCoolerPointerInJobMode = v)
            .DisposeWith(_machineSubscriptions);
        context.Actuators.WhenAnyValue(a => a.AimLaserPower)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(v => AimLaserPower = v)
            .DisposeWith(_machineSubscriptions);

        // Each message is split on CR/LF into trimmed, non-empty fragments for the terminal. The
        // whole raw message also goes to TryParseGrblLine, which splits it again on its own.
        cc.Connection.MessageReceived
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(
                msg =>
                {
                    if (!string.IsNullOrWhiteSpace(msg))
                    {
                        foreach (var fragment in msg.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            var trimmed = fragment.Trim();
                            if (!string.IsNullOrWhiteSpace(trimmed))
                                EnqueueTerminalLine(trimmed);
                        }
                    }
                    TryParseGrblLine(msg);
                })
            .DisposeWith(_machineSubscriptions);

        // Machine info carries the current Wi-Fi, firmware, homing and spindle values. Each new
        // Info object refreshes all of them at once.
        context.Settings.WhenAnyValue(s => s.Info)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(info =>
            {
                // Null info, when nothing has been received yet, leaves the previous values in
                // place.
                if (info == null) return;
                CurrentWifiSsid = string.IsNullOrWhiteSpace(info.Ssid) ? "--" : info.Ssid;
                FirmwareVersion = string.IsNullOrWhiteSpace(info.Version) ? "--" : info.Version.Trim();
                CurrentWifiMode = ParseWifiMode(info.Mode);
                // false is passed as the fallback for the homing flag.
                AutomaticHomingEnabled = Common.ParseMachineBool(info.AutomaticHoming, false);
                SpindleSpeedCoefficient = Shared.Utils.NumericValueParser.ParseNullableFloat(info.SpindleSpeedCoefficient);
                // As informações da máquina chegam depois do catálogo (carga assíncrona):
                // reconstrói para liberar o handshake caso tenha carregado tarde.
                if (!TestSuite.HasProgress) BuildTestCatalog();
            })
            .DisposeWith(_machineSubscriptions);

        context.Settings.WhenAnyValue(s => s.OutdatedFirmware)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(outdated => IsLegacyFirmware = outdated)
            .DisposeWith(_machineSubscriptions);

        // Ends by requesting $$. The parameters arrive through the MessageReceived subscription
        // above, which must already be in place when the request goes out.
        await RequestGrblSettingsAsync();
    }

    /// <summary>
    /// Returns the page to its no-machine state. Machine subscriptions are disposed first, so no
    /// later event from the old machine writes into the view model, and then the display defaults
    /// are restored.
    /// </summary>
    public void Reset()
    {
        TestSuite.Clear();
        _machineSubscriptions?.Dispose();
        _machineSubscriptions = null;

        WifiNetworks.Clear();
        SelectedWifiNetwork = null;
        CurrentWifiSsid = "--";
        FirmwareVersion = "--";
        IsLegacyFirmware = false;
        CurrentWifiMode = WifiRadioMode.Unknown;

        Terminal.Clear();
        _pendingTerminalFragment = null;

        GrblSettings.Clear();
        TestSuite.Clear();
        SelectedMachineName = "Máquina";
        Capabilities = new();
        RotaryAxis = null;
        AreMotorsLocked = false;
        IsCoolerPointerInJobMode = false;
        AimLaserPower = null;
        SpindleSpeedCoefficient = null;
        AimLaserPowerLabel = "Potência do laser da mira";
        AutomaticHomingEnabled = false;
    }

    /// <summary>
    /// Pushes the form values to the machine through ICartesianApi in one pass. Cooler, homing,
    /// spindle and rotary values are sent only when the capabilities report them, while mist
    /// settings are sent in every case. The method runs synchronously and returns a completed task.
    /// </summary>
    Task SaveSettingsAsync()
    {
        if (_session.Controller is not CartesianController cc) return Task.CompletedTask;
        if (cc.Api is not ICartesianApi api) return Task.CompletedTask;

        IsLoading = true;
        LoadingMessage = "Salvando configurações...";

        try
        {
            if (Capabilities.HasCoolerActuator)
            {
                api.SetCoolerPointerPwmJob(CoolerPointerPwmJob);
                api.SetCoolerPointerPwmIdle(CoolerPointerPwmIdle);
            }
            // Homing is sent only when the machine reports homing support.
            if (Capabilities.HasHoming)
            {
                api.EnableAutomaticHoming(AutomaticHomingEnabled);
            }
            api.EnableMist(MistOn);
            api.SetMistPwmFadeDuration(MistPwmFadeDuration);
            // Aim laser power is sent only when a value is known, clamped to zero or more.
            SaveAimLaserPower(api);
            SaveSpindleSpeedCoefficient(api);
            if (Capabilities.HasRotaryAxis && RotaryAxis != null)
            {
                RotaryAxisService.ApplyAsync(cc);
            }
            // Asks for fresh machine info so the Info subscription reloads the displayed values
            // from what the machine now reports.
            api.RequestMachineInfo();
            // The success toast is reached only if every call before it returned without throwing.
            ToastRequested?.Invoke("Configurações salvas com sucesso.");
        }
        catch (Exception)
        {
        }
        finally
        {
            IsLoading = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Clears the list, sends $$ and waits a fixed 1.2 s. The list is filled by the MessageReceived
    /// subscription, not by this method, so replies arriving after the delay are still added, but
    /// after IsLoadingGrbl has dropped.
    /// </summary>
    async Task RequestGrblSettingsAsync()
    {
        if (_session.Controller is not CartesianController cc) return;

        IsLoadingGrbl = true;
        GrblSettings.Clear();

        try
        {
            cc.Connection.SendCommand("$$");
            await Task.Delay(1200);
        }
        catch (Exception)
        {
        }
        finally
        {
            IsLoadingGrbl = false;
        }
    }

    /// <summary>
    /// Descriptions keyed by the exact text before '=' in a reply. Keys not listed here get an
    /// empty description.
    /// </summary>
    static readonly Dictionary<string, string> GrblDescriptions = new()
    {
        { "$0", "Duração do pulso de passo (µs)" },
        { "$1", "Delay de inatividade do motor (ms)" },
        { "$2", "Inversão de porta de passo (máscara)" },
        { "$3", "Inversão de direção (máscara)" },
        { "$4", "Inversão de habilitação de passo" },
        { "$5", "Inversão dos pinos de limite" },
        { "$6", "Inversão do pino de probe" },
        { "$10", "Máscara do relatório de status" },
        { "$11", "Desvio de junção (mm)" },
        { "$12", "Tolerância de arco (mm)" },
        { "$13", "Relatório em polegadas" },
        { "$20", "Limites suaves habilitados" },
        { "$21", "Limites de hardware habilitados" },
        { "$22", "Ciclo de homing habilitado" },
        { "$23", "Inversão de direção do homing (máscara)" },
        { "$24", "Velocidade de avanço do homing (mm/min)" },
        { "$25", "Velocidade de busca do homing (mm/min)" },
        { "$26", "Debounce do homing (ms)" },
        { "$27", "Pull-off do homing (mm)" },
        { "$30", "Velocidade máxima do spindle (RPM)" },
        { "$31", "Velocidade mínima do spindle (RPM)" },
        { "$32", "Modo laser habilitado" },
        { "$100", "Resolução eixo X (passos/mm)" },
        { "$101", "Resolução eixo Y (passos/mm)" },
        { "$102", "Resolução eixo Z (passos/mm)" },
        { "$103", "Resolução eixo A (passos/mm)" },
        { "$104", "Resolução eixo B (passos/mm)" },
        { "$105", "Resolução eixo C (passos/mm)" },
        { "$110", "Velocidade máxima eixo X (mm/min)" },
        { "$111", "Velocidade máxima eixo Y (mm/min)" },
        { "$112", "Velocidade máxima eixo Z (mm/min)" },
        { "$113", "Velocidade máxima eixo A (mm/min)" },
        { "$114", "Velocidade máxima eixo B (mm/min)" },
        { "$115", "Velocidade máxima eixo C (mm/min)" },
        { "$120", "Aceleração eixo X (mm/s²)" },
        { "$121", "Aceleração eixo Y (mm/s²)" },
        { "$122", "Aceleração eixo Z (mm/s²)" },
        { "$123", "Aceleração eixo A (mm/s²)" },
        { "$124", "Aceleração eixo B (mm/s²)" },
        { "$125", "Aceleração eixo C (mm/s²)" },
        { "$130", "Percurso máximo eixo X (mm)" },
        { "$131", "Percurso máximo eixo Y (mm)" },
        { "$132", "Percurso máximo eixo Z (mm)" },
        { "$133", "Percurso máximo eixo A (mm)" },
        { "$134", "Percurso máximo eixo B (mm)" },
        { "$135", "Percurso máximo eixo C (mm)" }
    };

    /// <summary>
    /// Matches *.nc files, and also accepts plain text on platforms that filter by type identifier
    /// or MIME type.
    /// </summary>
    static FilePickerFileType GrblParametersFileType { get; } = new("Parâmetros GRBL")
    {
        Patterns = ["*.nc"],
        AppleUniformTypeIdentifiers = ["public.plain-text"],
        MimeTypes = ["text/plain"]
    };

    /// <summary>
    /// Reads the chosen file, parses it with GrblSettingsFileFormat and sends each pair as
    /// "key=value" with 100 ms between writes, then reads $$ again so the list shows the machine's
    /// values. For example, 30 parameters take at least 3 s of pauses before the refresh starts.
    /// </summary>
    async Task ImportGrblSettingsAsync()
    {
        if (_session.Controller is not CartesianController cc) return;

        var files = await _fileDialogService.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Importar parâmetros GRBL",
            AllowMultiple = false,
            FileTypeFilter = [GrblParametersFileType]
        });
        var file = files;
        // A null result ends the import with nothing sent.
        if (file is null) return;

        string content;
        // The stream is closed before parsing and before any command is sent.
        await using (var stream = await file.OpenReadAsync())
        using (var reader = new StreamReader(stream))
        {
            content = await reader.ReadToEndAsync();
        }

        var settings = GrblSettingsFileFormat.Parse(content);
        // An empty parse result stops here with a toast, before IsLoadingGrbl is raised.
        if (settings.Count == 0)
        {
            ToastRequested?.Invoke("Nenhum parâmetro GRBL encontrado no arquivo.");
            return;
        }

        IsLoadingGrbl = true;

        try
        {
            foreach (var (key, value) in settings)
            {
                cc.Connection.SendCommand($"{key}={value}");
                await Task.Delay(100);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            IsLoadingGrbl = false;
        }

        // The re-read runs after the send loop ends, even if a send threw part way through.
        await RequestGrblSettingsAsync();
        ToastRequested?.Invoke($"{settings.Count} parâmetros GRBL importados.");
    }

    /// <summary>
    /// Exports the list currently loaded in GrblSettings, not a fresh read from the machine. An
    /// empty list stops with a hint to refresh first.
    /// </summary>
    async Task ExportGrblSettingsAsync()
    {
        if (GrblSettings.Count == 0)
        {
            ToastRequested?.Invoke("Nenhum parâmetro GRBL carregado. Atualize antes de exportar.");
            return;
        }

        // A machine named "Mesa 1" saved at 14:05 gives
        // "parametros-grbl-Mesa-1-<yyyy-MM-dd>-1405.nc". Spaces anywhere in the name become
        // dashes.
        var defaultFileName = $"parametros-grbl-{SelectedMachineName}-{DateTime.Now:yyyy-MM-dd-HHmm}.nc"
            .Replace(' ', '-');
        var file = await _fileDialogService.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Exportar parâmetros GRBL",
            FileTypeChoices = [GrblParametersFileType],
            DefaultExtension = "nc",
            SuggestedFileName = defaultFileName,
            ShowOverwritePrompt = true
        });
        if (file is null) return;

        // Pairs are written in the list's order, which is the order the keys first arrived.
        var content = GrblSettingsFileFormat.Format(GrblSettings.Select(s => (s.Key, s.Value)));

        await using (var stream = await file.OpenWriteAsync())
        using (var writer = new StreamWriter(stream))
        {
            await writer.WriteAsync(content);
        }
    }

    /// <summary>
    /// Sends SSID, password and station mode, pauses 300 ms, then sends the restart command last,
    /// after all three settings. A blank SSID sends nothing, but an empty password is still sent.
    /// </summary>
    async Task ApplyWifiAsync()
    {
        if (_session.Controller is not CartesianController cc) return;
        if (string.IsNullOrWhiteSpace(WifiSsid)) return;

        IsApplyingWifi = true;

        try
        {
            cc.Connection.SendCommand($"[ESP100]{WifiSsid}");
            cc.Connection.SendCommand($"[ESP101]{WifiPassword}");
            cc.Connection.SendCommand("[ESP110]STA");
            await Task.Delay(300);
            cc.Connection.SendCommand("[ESP444]RESTART");

            // Only LandeVoApi controllers get the follow-up confirmation. Other controllers return
            // right after the restart command.
            if (cc.Api is LandeVoApi)
            {
                await ConfirmMiniWifiAsync(cc, WifiSsid);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            IsApplyingWifi = false;
        }
    }

    /// <summary>
    /// Over a WiFiConnection it only shows reconnect instructions and returns without polling. Over
    /// other connections it waits 3 s, polls for up to 60 s, updates the Wi-Fi display and reports
    /// one of four results.
    /// </summary>
    async Task ConfirmMiniWifiAsync(CartesianController cc, string ssid)
    {
        if (cc.Connection is WiFiConnection)
        {
            ToastRequested?.Invoke($"Wi-Fi aplicado. A máquina vai reiniciar na rede \"{ssid}\": conecte o computador nessa rede e busque a máquina de novo.");
            return;
        }

        ToastRequested?.Invoke($"Wi-Fi aplicado. Aguardando a máquina reiniciar e entrar na rede \"{ssid}\"...");

        // Dá tempo do reset do ESP antes de consultar o status.
        await Task.Delay(TimeSpan.FromSeconds(3));

        var status = await QueryMiniWifiStatusAsync(cc, TimeSpan.FromSeconds(60));
        ShowMiniWifiStatus(status);
        // Success needs both STA mode and the same SSID that was sent. STA on a different network
        // falls through to the last, unconfirmed message.
        ToastRequested?.Invoke(status is { Mode: "STA" } s && s.Ssid == ssid
            ? $"Máquina conectada à rede \"{ssid}\" · IP {s.Ip}."
            : status is { Mode: "AP" }
                ? $"A máquina não conseguiu entrar na rede \"{ssid}\" e abriu o próprio ponto de acesso. Confira a senha e o alcance."
                : status is null
                    ? "A máquina não respondeu depois de reiniciar. Confira a conexão USB."
                    : $"A máquina não confirmou a rede \"{ssid}\".");
    }

    // Pede o status do Wi-Fi repetidamente até a máquina responder ou o prazo acabar.
    static async Task<LandeVoApi.WifiStatus?> QueryMiniWifiStatusAsync(
        CartesianController controller, TimeSpan timeout)
    {
        // Accumulates every received chunk and re-parses the whole buffer after each one, so a
        // reply split across several events is still found.
        var received = new System.Text.StringBuilder();
        // RunContinuationsAsynchronously keeps the polling loop from resuming inline on the thread
        // that called TrySetResult while it is still inside the lock.
        var answered = new TaskCompletionSource<LandeVoApi.WifiStatus?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var subscription = controller.Connection.MessageReceived.Subscribe(chunk =>
        {
            // Serializes appends and parsing in case chunks are delivered concurrently with one
            // another.
            lock (received)
            {
                received.Append(chunk);
                if (LandeVoApi.ParseWifiStatus(received.ToString()) is { } found)
                    answered.TrySetResult(found);
            }
        });
        try
        {
            // Each round sends [ESP420] and waits up to 3 s, so 60 s allows about 20 requests and
            // 6 s about 2. The deadline is checked only between rounds, so the last wait can run
            // up to 3 s past it. The buffer persists across rounds, so a late reply to an earlier
            // request still completes the task.
            var deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                controller.Connection.SendCommand("[ESP420]");
                if (await Task.WhenAny(answered.Task, Task.Delay(TimeSpan.FromSeconds(3))) == answered.Task)
                    return await answered.Task;
            }
            return null;
        }
        finally
        {
            // Unsubscribes on success, timeout or exception, so buffering stops once the method
            // returns.
            subscription.Dispose();
        }
    }

    /// <summary>
    /// A null status gives Unknown mode and "--". A status with a non-empty Ip shows "ssid · ip",
    /// and an empty Ip shows only the SSID.
    /// </summary>
    void ShowMiniWifiStatus(LandeVoApi.WifiStatus? status)
    {
        CurrentWifiMode = ParseWifiMode(status?.Mode);
        CurrentWifiSsid = string.IsNullOrEmpty(status?.Ssid)
            ? "--"
            : status!.Value.Ip.Length > 0 ? $"{status.Value.Ssid} · {status.Value.Ip}" : status.Value.Ssid;
    }

    /// <summary>
    /// Runs without checking for a controller and replaces the whole list with the scan result. The
    /// finally clears the loading flag even when the scan throws.
    /// </summary>
    async Task RefreshWifiNetworksAsync()
    {
        IsLoadingWifiNetworks = true;
        WifiNetworks.Clear();

        try
        {
            foreach (var network in await WifiNetworkScanner.ScanAsync())
                WifiNetworks.Add(network);
        }
        finally
        {
            IsLoadingWifiNetworks = false;
        }
    }

    /// <summary>
    /// For controllers other than LandeVoApi, this method only holds the loading flag for 400 ms
    /// while the Info subscription updates the display.
    /// </summary>
    async Task RefreshWifiStatusAsync()
    {
        if (_session.Controller is not CartesianController cc) return;
        if (cc.Api is not ICartesianApi api) return;

        IsLoadingWifiStatus = true;

        try
        {
            // LandeVoApi polls for up to 6 s. Other controllers request machine info, and the
            // result arrives later through the Info subscription.
            if (cc.Api is LandeVoApi)
            {
                ShowMiniWifiStatus(await QueryMiniWifiStatusAsync(cc, TimeSpan.FromSeconds(6)));
            }
            else
            {
                api.RequestMachineInfo();
                await Task.Delay(400);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            IsLoadingWifiStatus = false;
        }
    }

    /// <summary>
    /// Matching ignores case and surrounding whitespace, so " sta " and "Sta" both give Station.
    /// Null or any other text gives Unknown.
    /// </summary>
    static WifiRadioMode ParseWifiMode(string? mode) => mode?.Trim().ToUpperInvariant() switch
    {
        "STA" => WifiRadioMode.Station,
        "AP" => WifiRadioMode.AccessPoint,
        _ => WifiRadioMode.Unknown
    };

    /// <summary>
    /// Routes a machine-reported job PWM through the sync guard.
    /// </summary>
    void SetCoolerPointerPwmJobFromMachine(int value)
    {
        SetActuatorValueFromMachine(() => CoolerPointerPwmJob = value);
    }

    /// <summary>
    /// Routes a machine-reported idle PWM through the sync guard.
    /// </summary>
    void SetCoolerPointerPwmIdleFromMachine(int value)
    {
        SetActuatorValueFromMachine(() => CoolerPointerPwmIdle = value);
    }

    /// <summary>
    /// The constructor's Where filter runs synchronously when the setter raises its change, so the
    /// flag is still set at that moment. The finally clears it even if a handler throws.
    /// </summary>
    void SetActuatorValueFromMachine(Action update)
    {
        _isSyncingActuatorsFromMachine = true;
        try
        {
            update();
        }
        finally
        {
            _isSyncingActuatorsFromMachine = false;
        }
    }

    /// <summary>
    /// Target of the throttled job PWM pipeline.
    /// </summary>
    void ApplyCoolerPointerPwmJob(int value)
    {
        ApplyCoolerPointerPwm(value, isJobMode: true);
    }

    /// <summary>
    /// Target of the throttled idle PWM pipeline.
    /// </summary>
    void ApplyCoolerPointerPwmIdle(int value)
    {
        ApplyCoolerPointerPwm(value, isJobMode: false);
    }

    /// <summary>
    /// Negative values are clamped to 0 and written back, so the UI shows what was sent. For
    /// example, -5 becomes 0, 30 is sent as 30, and null sends nothing.
    /// </summary>
    void SaveAimLaserPower(ICartesianApi api)
    {
        if (AimLaserPower is not { } power) return;
        int safePower = Math.Max(0, power);
        AimLaserPower = safePower;
        api.SetAimLaserPower(safePower);
    }

    /// <summary>
    /// Sends only when the capability exists and a value is known.
    /// </summary>
    void SaveSpindleSpeedCoefficient(ICartesianApi api)
    {
        if (!Capabilities.HasSpindleSpeedCoefficient
            || SpindleSpeedCoefficient is not { } coefficient)
            return;

        api.SetSpindleSpeedCoefficient(coefficient);
    }

    /// <summary>
    /// Sends the value, then mirrors it into the shared context. The context change returns through
    /// the actuator subscription and the FromMachine setter under the sync flag, so no second send
    /// follows. Nothing is sent without the cooler capability.
    /// </summary>
    void ApplyCoolerPointerPwm(int value, bool isJobMode)
    {
        if (!Capabilities.HasCoolerActuator) return;
        if (_session.Controller is not CartesianController cc) return;
        if (cc.Api is not ICartesianApi api) return;

        try
        {
            if (isJobMode)
            {
                api.SetCoolerPointerPwmJob(value);
                cc.Context.Actuators.CoolerPointerPwmJob = value;
            }
            else
            {
                api.SetCoolerPointerPwmIdle(value);
                cc.Context.Actuators.CoolerPointerPwmIdle = value;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The target state is computed from the displayed value. The context is updated only after the
    /// awaited call returns, and its MotorsLocked subscription then updates AreMotorsLocked.
    /// </summary>
    async Task ToggleMotorsLockAsync()
    {
        if (_session.Controller is not CartesianController cc) return;
        if (cc.Api is not ICartesianApi api) return;

        bool lockMotors = !AreMotorsLocked;

        try
        {
            await api.LockMotorsAsync(lockMotors);
            cc.Context.Actuators.MotorsLocked = lockMotors;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Chooses the direction from IsCoolerPointerInJobMode, which also follows the context's
    /// CoolerOn value.
    /// </summary>
    void ToggleCoolerPointer()
    {
        if (IsCoolerPointerInJobMode)
        {
            TurnCoolerIdle();
        }
        else
        {
            TurnCoolerJob();
        }
    }

    /// <summary>
    /// Turns the cooler on at the job PWM, records that PWM in the context and marks job mode
    /// locally. None of this happens if the API call throws.
    /// </summary>
    void TurnCoolerJob()
    {
        if (_session.Controller is not CartesianController cc) return;
        if (cc.Api is not ICartesianApi api) return;

        try
        {
            api.TurnCoolerOn(CoolerPointerPwmJob);
            cc.Context.Actuators.CoolerPointerPwmJob = CoolerPointerPwmJob;
            IsCoolerPointerInJobMode = true;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Counterpart of TurnCoolerJob, using the idle PWM.
    /// </summary>
    void TurnCoolerIdle()
    {
        if (_session.Controller is not CartesianController cc) return;
        if (cc.Api is not ICartesianApi api) return;

        try
        {
            api.TurnCoolerOff(CoolerPointerPwmIdle);
            cc.Context.Actuators.CoolerPointerPwmIdle = CoolerPointerPwmIdle;
            IsCoolerPointerInJobMode = false;
        }
        catch (Exception)
        {
        }
    }

    void ToggleMist()
    {
        SetMistEnabled(!MistOn);
    }

    /// <summary>
    /// The local flag and the context are updated only after EnableMist returns, so a throwing call
    /// leaves MistOn unchanged.
    /// </summary>
    void SetMistEnabled(bool enable)
    {
        if (_session.Controller is not CartesianController cc) return;
        if (cc.Api is not ICartesianApi api) return;

        try
        {
            api.EnableMist(enable);
            MistOn = enable;
            cc.Context.Actuators.MistOn = enable;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Sends AP mode, pauses 300 ms and then restarts the module. The toast is shown only for
    /// LandeVoApi controllers.
    /// </summary>
    async Task ForgetWifiAsync()
    {
        if (_session.Controller is not CartesianController cc) return;

        try
        {
            // Only LandeVoApi machines get the SSID overwritten. Every controller is then switched
            // to AP mode and restarted.
            if (cc.Api is LandeVoApi)
                cc.Connection.SendCommand("[ESP100]AntBelt");
            cc.Connection.SendCommand("[ESP110]AP");
            await Task.Delay(300);
            cc.Connection.SendCommand("[ESP444]RESTART");
            if (cc.Api is LandeVoApi)
                ToastRequested?.Invoke("A máquina vai reiniciar no próprio ponto de acesso. A rede dela aparece em cerca de 1 minuto.");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Sends "key=value" exactly as held, so key "$110" with value "5000" sends "$110=5000". A
    /// blank key or value sends nothing.
    /// </summary>
    async Task SetGrblParameterAsync(GrblSetting setting)
    {
        if (_session.Controller is not CartesianController cc) return;
        if (string.IsNullOrWhiteSpace(setting.Key) || string.IsNullOrWhiteSpace(setting.Value)) return;

        try
        {
            cc.Connection.SendCommand($"{setting.Key}={setting.Value}");
            await Task.Delay(100);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Splits the raw message into lines, so one message carrying several settings updates all of
    /// them.
    /// </summary>
    void TryParseGrblLine(string msg)
    {
        if (string.IsNullOrWhiteSpace(msg)) return;

        foreach (var rawLine in msg.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
            TryParseSingleGrblLine(rawLine.Trim());
    }

    /// <summary>
    /// Accepts lines of three or more characters that start with '$' and contain '='. The text
    /// before the first '=' is the key and the rest is the value, so "$110=5000.000" gives "$110"
    /// and "5000.000". An existing key is updated in place and a new one is appended, so repeated
    /// $$ replies never duplicate entries.
    /// </summary>
    void TryParseSingleGrblLine(string line)
    {
        // Formato: $N=valor
        if (line.Length < 3 || line[0] != '$' || !line.Contains('=')) return;

        var eqIdx = line.IndexOf('=');
        var key = line[..eqIdx];
        var val = line[(eqIdx + 1)..];
        var description = GrblDescriptions.TryGetValue(key, out var desc) ? desc : string.Empty;

        foreach (var s in GrblSettings)
        {
            if (s.Key != key) continue;
            s.Value = val;
            return;
        }

        GrblSettings.Add(new GrblSetting
        {
            Key = key,
            Value = val,
            Description = description
        });
    }

    /// <summary>
    /// Echoes the command with a "&gt; " prefix before sending it. The finally clears the input
    /// even when sending throws.
    /// </summary>
    void SendTerminalCommand()
    {
        if (_session.Controller is not CartesianController cc) return;

        var command = TerminalInput?.Trim();
        if (string.IsNullOrWhiteSpace(command)) return;

        try
        {
            Terminal.Add($"> {command}");
            cc.Connection.SendCommand(command);
        }
        catch (Exception)
        {
        }
        finally
        {
            TerminalInput = string.Empty;
        }
    }

    /// <summary>
    /// A held fragment is released only by joining it with the next fragment. If the joined text
    /// still lacks '&gt;', it is held again.
    /// </summary>
    void EnqueueTerminalLine(string fragment)
    {
        // Relatório de status ("<Idle|MPos:...|FS:0,0>") pode chegar quebrado em
        // mais de um evento: guarda a abertura e junta com o pedaço seguinte.
        if (_pendingTerminalFragment != null)
        {
            fragment = _pendingTerminalFragment + fragment;
            _pendingTerminalFragment = null;
        }
        // For example, "<Idle|MPos:1" is held, then ",2,0|FS:0,0>" arrives and the joined report
        // is logged as one line.
        if (fragment.StartsWith('<') && !fragment.Contains('>'))
        {
            _pendingTerminalFragment = fragment;
            return;
        }
        // "ok" é ack do GRBL a cada linha; não vai para o terminal.
        if (!fragment.Equals("ok", StringComparison.OrdinalIgnoreCase))
            Terminal.Add(fragment);
    }

    /// <summary>
    /// Saves first, then runs the navigation callback once the save returns, whether or not the
    /// settings reached the machine.
    /// </summary>
    async Task BackToMachineListAsync()
    {
        await SaveSettingsAsync();
        _backToMachineList?.Invoke();
    }

    /// <summary>
    /// Catalog order follows the Register calls. The handshake test is only added for Wi-Fi-capable
    /// controllers that are not LandeVoApi. The mechanical test is only added when the model maps
    /// to a file that exists on disk.
    /// </summary>
    void BuildTestCatalog()
    {
        // Filled by the local Register function and handed to the suite in a single SetCatalog
        // call.
        var tests = new List<MachineTestItem>();

        if (Capabilities.HasWifiSettings
            && _session.Controller is not CartesianController { Api: LandeVoApi })
        {
            Register("comunicacao.handshake", MachineTestCategory.Comunicacao,
                "Handshake / informações da máquina",
                "Pede as informações da máquina e confere se ela responde.",
                MachineTestRunner.RunHandshakeAsync);
        }
        Register("comunicacao.grbl", MachineTestCategory.Comunicacao,
            "Leitura de parâmetros GRBL ($$)",
            "Solicita os parâmetros GRBL e confere se algum foi lido.",
            RunGrblSettingsTestAsync);
        if (Capabilities.HasSdCard)
        {
            Register("comunicacao.sdcard", MachineTestCategory.Comunicacao,
                "Cartão SD",
                "Envia, lista e remove um arquivo de teste no cartão SD.",
                MachineTestRunner.RunSdCardAsync);
        }
        if (Capabilities.HasTemperatureSensor)
        {
            Register("sensores.temperatura", MachineTestCategory.Sensores,
                "Sensor de temperatura",
                "Lê a temperatura reportada pela máquina e confere se é plausível.",
                MachineTestRunner.RunTemperatureSensorAsync);
        }
        if (Capabilities.HasWaterLevelSensor)
        {
            Register("sensores.nivel", MachineTestCategory.Sensores,
                "Sensor de nível de água",
                "Lê o sensor de nível de água.",
                MachineTestRunner.RunWaterLevelSensorAsync);
        }
        if (Capabilities.HasWaterFlowSensor)
        {
            Register("sensores.fluxo", MachineTestCategory.Sensores,
                "Sensor de fluxo de água",
                "Liga a bomba e confere se o sensor de fluxo detecta a circulação de água.",
                MachineTestRunner.RunWaterFlowSensorAsync);
        }
        if (Capabilities.HasSensors)
        {
            Register("sensores.porta", MachineTestCategory.Sensores, "Tampa de segurança",
                "Peça para abrir e depois fechar a tampa da máquina; observa a resposta do sensor.",
                MachineTestRunner.RunDoorSensorAsync);
        }
        if (Capabilities.HasCoolerActuator)
        {
            Register("atuadores.cooler", MachineTestCategory.Atuadores,
                "Cooler / Pointer",
                "Liga e desliga o cooler/pointer, confirmando o ACK do firmware.",
                MachineTestRunner.RunCoolerPointerAsync);
        }
        if (Capabilities.HasActuators)
        {
            Register("atuadores.exaustor", MachineTestCategory.Atuadores, "Exaustor",
                "Liga o exaustor e pede confirmação visual do resultado.",
                MachineTestRunner.RunMistAsync);
        }
        if (Capabilities.HasMotorLock)
        {
            Register("atuadores.motores", MachineTestCategory.Atuadores, "Trava de motores",
                "Trava e destrava os motores (sem confirmação elétrica do firmware).",
                MachineTestRunner.RunMotorLockAsync);
        }
        // The aim laser test is registered for every controller and marked as firing the laser.
        Register("atuadores.mira", MachineTestCategory.Atuadores,
            "Laser de mira",
            "Ajusta a potência da mira e dispara brevemente; pede confirmação visual do resultado.",
            MachineTestRunner.RunAimLaserAsync,
            runsInSequence: true, firesLaser: true);
        if (Capabilities.HasHoming)
        {
            Register("movimentacao.homing", MachineTestCategory.Movimentacao,
                "Homing",
                "Executa o ciclo de homing e confere se termina em estado operacional.",
                MachineTestRunner.RunHomingAsync,
                requiresPhysicalMotion: true);
        }
        // The X and Y jog tests are registered for every controller and marked as physical motion.
        Register("movimentacao.eixox", MachineTestCategory.Movimentacao, "Eixo X",
            "Move o eixo X e confere se retorna à posição inicial.",
            MachineTestRunner.RunJogXAsync, requiresPhysicalMotion: true);
        Register("movimentacao.eixoy", MachineTestCategory.Movimentacao, "Eixo Y",
            "Move o eixo Y e confere se retorna à posição inicial.",
            MachineTestRunner.RunJogYAsync, requiresPhysicalMotion: true);
        if (Capabilities.HasZAxis)
        {
            Register("movimentacao.eixoz", MachineTestCategory.Movimentacao,
                Capabilities.HasRotaryAxis ? "Eixo Z (Eixo Rotativo)" : "Eixo Z",
                "Move o eixo Z e confere se retorna à posição inicial.",
                MachineTestRunner.RunJogZAsync, requiresPhysicalMotion: true);
        }
        // The file is looked up on every rebuild, so a file that appears on disk is picked up the
        // next time the catalog is built.
        var mechanicalFile = GetMechanicalTestFile(_session.Controller?.Model);
        if (mechanicalFile != null && File.Exists(mechanicalFile))
        {
            // Marked as outside the sequence. The description is chosen by the file extension.
            Register(MechanicalTestId, MachineTestCategory.Movimentacao,
                "Teste mecânico",
                mechanicalFile.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
                    ? "Abre o teste mecânico na Área de trabalho; gere o G-code, rode na página Executar e volte aqui para avaliar a peça."
                    : "Abre o teste mecânico na página Executar; rode o teste e volte aqui para avaliar a peça.",
                _ => RunMechanicalTestAsync(mechanicalFile),
                requiresPhysicalMotion: true, firesLaser: true, runsInSequence: false);
        }
        TestSuite.SetCatalog(tests);
        return;

        // The cast of _session.Controller happens when the test runs, not at registration, so each
        // test uses whichever controller is current at that moment.
        void Register(string id, MachineTestCategory category, string name, string description,
                      Func<CartesianController, Task<MachineTestOutcome>> execute,
                      bool requiresPhysicalMotion = false, bool firesLaser = false, bool runsInSequence = true)
            => tests.Add(new MachineTestItem(
                id, category, name, description,
                () => execute((CartesianController)_session.Controller!),
                requiresPhysicalMotion, firesLaser, runsInSequence));
    }

    /// <summary>
    /// Null means tests may run. The first failing check supplies the message.
    /// </summary>
    string? GetTestBlockingReason()
    {
        if (_session.Controller is not CartesianController) return "Nenhuma máquina conectada.";
        if (IsSafetyBlocked) return "Bloqueado: tampa aberta ou erro de sensor.";
        return null;
    }

    /// <summary>
    /// Null without a Cartesian controller. Otherwise it returns four lines: user, machine name,
    /// connection type, and firmware version, with "desconhecida" when the version is blank.
    /// </summary>
    IReadOnlyList<string>? GetTestReportHeaderLines()
    {
        if (_session.Controller is not CartesianController cc) return null;

        var firmwareVersion = cc.Context.Settings.Info?.Version;

        return
        [
            _account.IsLoggedIn ? $"Usuário: {_account.UserName} ({_account.UserEmail})" : "Usuário: não autenticado",
            $"Máquina: {SelectedMachineName}",
            $"Conexão: {GetConnectionTypeLabel(cc.Connection)}",
            $"Versão do firmware: {(string.IsNullOrWhiteSpace(firmwareVersion) ? "desconhecida" : firmwareVersion)}"
        ];
    }

    /// <summary>
    /// Pass or fail is decided by the list count after the fixed 1.2 s wait in
    /// RequestGrblSettingsAsync.
    /// </summary>
    async Task<MachineTestOutcome> RunGrblSettingsTestAsync(CartesianController cc)
    {
        await RequestGrblSettingsAsync();
        return GrblSettings.Count > 0
            ? MachineTestOutcome.Pass($"{GrblSettings.Count} parâmetros GRBL lidos.")
            : MachineTestOutcome.Fail("Nenhum parâmetro GRBL foi lido.");
    }

    /// <summary>
    /// Null or unmapped models return null. RalneLin and RalneLinPro share one file, as do
    /// DueFlow2Pro and DueFlow2ProSS. Paths are resolved under the app's base directory.
    /// </summary>
    static string? GetMechanicalTestFile(MachineModel? model)
    {
        var fileName = model switch
        {
            MachineModel.RalneLin or MachineModel.RalneLinPro => "RalneLin-TesteMecanico.gcode",
            MachineModel.DueFlow => "DueFlow-TesteMecanico.gcode",
            MachineModel.DueFlow2 => "DueFlow2-TesteMecanico.gcode",
            MachineModel.DueFlow2Pro or MachineModel.DueFlow2ProSS => "DueFlow2Pro-TesteMecanico.gcode",
            _ => null
        };
        // For example, DueFlow2ProSS resolves to
        // <base>/Modules/Cartesian/Pages/Connection/TestFiles/DueFlow2Pro-TesteMecanico.gcode.
        return fileName == null ? null
            : Path.Combine(AppContext.BaseDirectory, "Modules", "Cartesian", "Pages", "Connection", "TestFiles", fileName);
    }

    /// <summary>
    /// Cannot judge the result itself. It asks the view to open the file and returns
    /// NeedsConfirmation with the question and the approved and rejected texts.
    /// </summary>
    Task<MachineTestOutcome> RunMechanicalTestAsync(string filePath)
    {
        OpenTestFileRequested?.Invoke(filePath);
        return Task.FromResult(MachineTestOutcome.NeedsConfirmation(
            "O teste mecânico foi aberto. Rode o teste e avalie a peça: as marcas de referência ficaram sobrepostas, os quadrados fechados e a espiral contínua?",
            "O usuário rodou o teste mecânico e avaliou a peça como aprovada.",
            "O usuário rodou o teste mecânico e avaliou a peça como reprovada.",
            null));
    }

    /// <summary>
    /// Any connection type other than Wi-Fi or USB is labelled "Desconhecida".
    /// </summary>
    static string GetConnectionTypeLabel(IConnection connection) => connection switch
    {
        WiFiConnection => "Wi-Fi",
        UsbConnection => "USB",
        _ => "Desconhecida"
    };
}
