/*
 * Discovers cutting machines over Wi-Fi and USB, connects the chosen one as the session's
 * controller, and keeps its status and link under watch. Discovery services push found machines
 * into Machines through AddMachine. ConnectMachineAsync first drops any previous controller, then
 * stores the new one in the session and starts state tracking, which subscribes to the machine's
 * state, its status reports and its settings. A background monitor restarts on every status
 * report; once reports stop past a timeout, it marks the state Closed and retries the link with
 * growing delays. The cancellation sources and subscription fields are shared by all these paths,
 * and StopStateTracking must run before a controller is replaced or cleared.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using DorleLix.Modules.Cartesian.Services.Machine;
using DorleLix.Modules.Cartesian.Services.Machine.Api;
using DorleLix.Modules.Cartesian.Services.Machine.Utils;
using static DorleLix.Modules.Cartesian.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.Machine.Controller;
using DorleLix.Modules.Shared.Services.Machine.Connection;
using DorleLix.Modules.Shared.Services.Machine.Discovery;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Services.Machine.Grbl;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Modules.Shared.Utils;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using static DorleLix.Modules.Cartesian.Services.Machine.Context.States;
using static DorleLix.Modules.Cartesian.Services.Machine.Utils.Enums.MachineState;

namespace DorleLix.Modules.Cartesian.Pages.Connection;

public class ConnectionsViewModel : ViewModelBase
{
    
    private readonly ISession _session;
    private readonly IProgressService _progressService;
    
    private readonly WiFiDiscoveryService _wifi;
    private readonly UsbDiscoveryService _usb;
    
    /// <summary>
    /// Shared by every scan and by the startup reconnect. It is replaced at the start of each one
    /// and cancelled by StopActiveScan, or by OnMachinesChanged during the automatic scan.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Owns the single running monitor loop. RestartConnectionMonitor cancels the old loop before
    /// storing a new source, and StopStateTracking cancels it and clears it.
    /// </summary>
    private CancellationTokenSource? _monitorCts;
    private IDisposable? _stateSubscription;
    private IDisposable? _grblStatusSubscription;
    private IDisposable? _machineAreaSubscription;
    private IDisposable? _machineInfoRequestSubscription;
    private IDisposable? _sdCardProbeSubscription;
    /// <summary>
    /// Set on the first InitializeAsync call, so the startup reconnect and auto-scan happen at most
    /// once per instance.
    /// </summary>
    private bool _startupAutoReconnectTriggered;
    /// <summary>
    /// Seconds without a status report before a non-Wi-Fi link counts as lost.
    /// </summary>
    private const int NormalStatusTimeoutSeconds = 1;
    /// <summary>
    /// Wi-Fi gets a longer allowance than other connections.
    /// </summary>
    private const int WiFiStatusTimeoutSeconds = 5;
    /// <summary>
    /// One-off allowance, in seconds, applied on the first monitor tick after an upload ends; it
    /// lasts until a status report restarts the monitor.
    /// </summary>
    private const int PostUploadStatusTimeoutSeconds = 500;
    private const int ConnectionMonitorIntervalMs = 100;
    /// <summary>
    /// Starting delay between reconnect attempts. It doubles after each attempt up to the cap:
    /// 1500, 3000, then 5000 ms for every later attempt.
    /// </summary>
    private const int ReconnectRetryIntervalMs = 1500;
    private const int MaxReconnectRetryIntervalMs = 5000;
    /// <summary>
    /// Time left after each Connect for a status report to arrive and restart the monitor before
    /// the next retry delay starts.
    /// </summary>
    private const int ReconnectProbeTimeoutMs = 3000;
    /// <summary>
    /// After a loss is detected, a Wi-Fi socket that is still open is left alone for this long
    /// before reconnects begin.
    /// </summary>
    private static readonly TimeSpan OpenSocketGrace = TimeSpan.FromSeconds(10);
    
    [Reactive] public bool IsScanning { get; set; }
    [Reactive] public int ScanProgress { get; set; }
    [Reactive] public string ScanScopeText { get; set; } = "";
    [Reactive] public string CurrentlyScanningTarget { get; set; } = "";
    [Reactive] public ObservableCollection<DiscoveredMachine> Machines { get; set; } = new();
    [Reactive] public bool IsMachineSettingsVisible { get; set; }
    [Reactive] public DiscoveredMachine? SelectedMachine { get; set; }
    [Reactive] public string MachineStatusTitle { get; set; } = MachineStatusDisplay.Uninitialized.Title;
    [Reactive] public string? MachineStatusSubtitle { get; set; } = MachineStatusDisplay.Uninitialized.Subtitle;
    [Reactive] public MachineStatusType MachineStatusType { get; set; } = MachineStatusDisplay.Uninitialized.Type;
    public MachineSettingsViewModel MachineSettings { get; }

    public MachineLineGroups Groups { get; }
    
    public ReactiveCommand<Unit, Unit> ScanWifiCommand { get; }
    public ReactiveCommand<Unit, Unit> StopScanCommand { get; }
    public ReactiveCommand<Unit, Unit> ScanUsbCommand { get; }
    public ReactiveCommand<DiscoveredMachine, Unit> ConnectCommand { get; }
    public ReactiveCommand<DiscoveredMachine, Unit> DisconnectCommand { get; }
    public ReactiveCommand<DiscoveredMachine, Unit> OpenMachineSettingsCommand { get; }

    public event Action<string>? SuccessToastRequested;
    public event Action<string>? WarningToastRequested;
    public event Action<string, MachineStatusDisplay>? ConnectionUiStatusChanged;
    public event Action<bool>? DoorStateChanged;
    public event Action<string?>? SensorErrorStateChanged;
    public event Action<string>? OpenTestFileRequested;
    
    public ConnectionsViewModel(
        ISession session,
        IProgressService progressService,
        IFileDialogService fileDialogService,
        AccountViewModel account,
        IEnumerable<IConnections> connections)
    {
        _session = session;
        _progressService = progressService;
        // Groups is built over the Machines instance that exists at construction; the rest of this
        // class only clears and refills that same collection.
        Groups = new MachineLineGroups(Machines, Globals.MachineLineOf(MachineType.Cartesian));
        MachineSettings = new MachineSettingsViewModel(_session, fileDialogService, account, BackToMachineList);
        MachineSettings.ToastRequested += OnMachineSettingsToastRequested;
        // Settings-page events are relayed through this view model's own events, so the page only
        // needs to listen here.
        MachineSettings.OpenTestFileRequested += filePath => OpenTestFileRequested?.Invoke(filePath);

        // Progress can be reported from worker threads, so values are moved to the main thread
        // before they are assigned to the bound property.
        _progressService.Progress
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(progress => ScanProgress = progress);

        // Every injected connection service reports its discoveries through AddMachine, not just
        // the Wi-Fi and USB ones kept below.
        foreach (var connection in connections)
        {
            connection.OnMachineDiscovered += AddMachine;
        }

        // Single throws unless exactly one service reports each type, and the cast throws if that
        // service is not the concrete discovery class. Construction fails in either case.
        _wifi = (WiFiDiscoveryService)connections.Single(c => c.ConnectionType == ConnectionType.WiFi);
        _usb  = (UsbDiscoveryService)connections.Single(c => c.ConnectionType == ConnectionType.Usb);

        // Both services write into one shared label, so the label shows whichever service reported
        // last.
        _wifi.OnScanningTarget += target => CurrentlyScanningTarget = target;
        _usb.OnScanningTarget  += target => CurrentlyScanningTarget = target;

        ScanWifiCommand = ReactiveCommand.CreateFromTask(StartWifiScanAsync);
        ScanUsbCommand  = ReactiveCommand.CreateFromTask(StartUsbScanAsync);
        StopScanCommand = ReactiveCommand.Create(StopScan);

        // Each machine command receives the DiscoveredMachine bound to its list item.
        ConnectCommand    = ReactiveCommand.CreateFromTask<DiscoveredMachine>(ConnectMachineAsync);
        DisconnectCommand = ReactiveCommand.CreateFromTask<DiscoveredMachine>(DisconnectMachineAsync);
        OpenMachineSettingsCommand = ReactiveCommand.CreateFromTask<DiscoveredMachine>(OpenMachineSettingsAsync);
    }

    public async Task InitializeAsync()
    {
        // Later calls return at once, even if the first attempt found nothing.
        if (_startupAutoReconnectTriggered)
            return;

        _startupAutoReconnectTriggered = true;

        // Nothing happens when the setting is off or a controller is already in the session.
        if (!Globals.UserSettings.AppSettings.ReestabelecerConexaoGalvoAoAbrirPrograma || _session.Controller != null)
            return;

        // Saved addresses are tried first. A full scan runs only if that connected nothing and the
        // auto-scan setting is on.
        await TryReconnectLastMachineAsync();
        if (_session.Controller != null)
            return;

        if (Globals.UserSettings.AppSettings.BuscarMaquinasAutomaticamenteAoAbrirPrograma)
            await AutoScanAndConnectFirstFoundAsync();
    }

    private async Task TryReconnectLastMachineAsync()
    {
        var targets = GetSavedConnectionTargets();
        if (targets.Count == 0)
            return;

        // A fresh source lets StopScan cancel this reconnect just like a manual scan.
        _cts = new CancellationTokenSource();
        Machines.Clear();
        IsScanning = true;
        ScanScopeText = string.Join(", ", targets.Select(target => target.Address));

        try
        {
            foreach (var target in targets)
            {
                // Checked before each target, so a cancel or a connection made elsewhere stops the
                // loop between targets.
                if (_cts.IsCancellationRequested || _session.Controller != null)
                    return;

                CurrentlyScanningTarget = target.Address;

                try
                {
                    if (target.ConnectionType == ConnectionType.WiFi)
                        await _wifi.SearchTarget(target.Address, _cts.Token);
                    else
                        await _usb.SearchTarget(target.Address, _cts.Token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the whole reconnect; the finally block still resets the
                    // scan fields.
                    return;
                }
                catch (Exception)
                {
                    // Any other search failure moves on to the next saved target.
                    continue;
                }

                // After the targeted search, the first entry the matching service holds is used.
                // The machine is not looked up by address.
                var machine = target.ConnectionType == ConnectionType.WiFi
                    ? _wifi.AvailableMachines.FirstOrDefault()
                    : _usb.AvailableMachines.FirstOrDefault();

                if (machine != null)
                {
                    // Only the first machine that is found is connected; the remaining targets are
                    // skipped.
                    await ConnectMachineAsync(machine);
                    return;
                }
            }
        }
        finally
        {
            // Runs on every exit, including the early returns inside the loop, so the scan
            // indicators never stay on.
            IsScanning = false;
            ScanProgress = 0;
            ScanScopeText = "";
            CurrentlyScanningTarget = "";
        }
    }

    private async Task AutoScanAndConnectFirstFoundAsync()
    {
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        Machines.Clear();
        IsScanning = true;
        // The scope text is fixed here because both services search at once.
        ScanScopeText = "Wi-Fi, USB";
        // The handler cancels the shared token at the first added machine, so both searches stop
        // as soon as anything is found. It is detached in the finally block so later additions do
        // not cancel anything.
        Machines.CollectionChanged += OnMachinesChanged;

        try
        {
            // Both searches run in parallel. Cancellation and other errors are swallowed so the
            // connect step below still runs.
            await Task.WhenAll(
                _wifi.Search(token),
                _usb.Search(token)
            );
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
        finally
        {
            Machines.CollectionChanged -= OnMachinesChanged;
            IsScanning = false;
            ScanProgress = 0;
            ScanScopeText = "";
            CurrentlyScanningTarget = "";
        }

        // Connects to whichever machine reached the list first, unless a controller appeared
        // meanwhile.
        var firstFound = Machines.FirstOrDefault();
        if (firstFound != null && _session.Controller == null)
            await ConnectMachineAsync(firstFound);
    }

    private static IReadOnlyList<(ConnectionType ConnectionType, string Address)> GetSavedConnectionTargets()
    {
        var settings = Globals.UserSettings.ConnectionSettings;
        // Builds at most two targets, Wi-Fi first and then USB, trimmed, with blank or missing
        // addresses dropped.
        var targets = new[]
            {
                (ConnectionType.WiFi, settings.UltimoConectadoWiFi?.Trim()),
                (ConnectionType.Usb, settings.UltimoConectadoUsb?.Trim())
            }
            .Where(target => !string.IsNullOrWhiteSpace(target.Item2))
            .Select(target => (target.Item1, target.Item2!))
            .ToList();

        // If the saved last type is missing or cannot be parsed, the Wi-Fi-first order stands.
        if (!Enum.TryParse(settings.UltimoTipoConexaoCartesiano, true, out ConnectionType lastType))
            return targets;

        // Sorting on a boolean in descending order puts the last-used type first, and the stable
        // sort keeps the others in place. For example, with both addresses saved and "usb" stored,
        // the result is [Usb, Wi-Fi].
        return targets
            .OrderByDescending(target => target.Item1 == lastType)
            .ToList();
    }

    private Task StartWifiScanAsync()
        => StartScanAsync(_wifi.Search, _wifi.GetTargetSummary, "WiFi");

    private Task StartUsbScanAsync()
        => StartScanAsync(_usb.Search, _usb.GetTargetSummary, "USB");

    private async Task StartScanAsync(
        Func<CancellationToken, Task> searchFunc,
        Func<string> getScopeText,
        string logLabel)
    {
        // A second scan request while one runs is ignored rather than queued.
        if (IsScanning)
            return;

        // Scanning requires the current machine to be disconnected; if that disconnect throws, the
        // scan is abandoned.
        if (!await DisconnectActiveMachineBeforeScanAsync())
            return;

        _cts = new CancellationTokenSource();
        ScanProgress = 0;
        Machines.Clear();
        IsScanning = true;

        try
        {
            // The scope summary is computed on the thread pool so the UI thread stays free; the
            // scan starts only after it returns.
            ScanScopeText = await Task.Run(getScopeText);
            await searchFunc(_cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
        finally
        {
            // Runs after success, cancellation or a swallowed failure, so the scan fields always
            // return to idle.
            IsScanning = false;
            ScanProgress = 0;
            ScanScopeText = "";
            CurrentlyScanningTarget = "";
        }
    }

    private void StopScan()
    {
        StopActiveScan();
    }

    private void AddMachine(DiscoveredMachine discoveredMachine)
    {
        // Discovery callbacks can arrive on background threads. The method re-posts itself to the
        // UI thread so Machines is only changed there.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => AddMachine(discoveredMachine));
            return;
        }

        // Duplicates are skipped according to DiscoveredMachine's equality, so a machine reported
        // twice is listed once.
        if (!Machines.Contains(discoveredMachine))
            Machines.Add(discoveredMachine);
    }

    private void OnMachinesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only additions cancel; clearing the list at scan start does not.
        if (e.Action == NotifyCollectionChangedAction.Add)
            _cts?.Cancel();
    }

    private void StopActiveScan()
    {
        // A no-op when nothing is scanning, which lets ConnectMachineAsync call it
        // unconditionally.
        if (!IsScanning)
            return;

        // The token and each service's own cancel are both triggered, so a search that ignores the
        // token is stopped too.
        _cts?.Cancel();
        _wifi.CancelSearch();
        _usb.CancelSearch();

        IsScanning = false;
        ScanProgress = 0;
        ScanScopeText = "";
        CurrentlyScanningTarget = "";
    }

    private async Task<bool> DisconnectActiveMachineBeforeScanAsync()
    {
        // With no controller there is nothing to drop, so the scan may proceed.
        if (_session.Controller == null)
            return true;

        try
        {
            await DisconnectCurrentMachineAsync();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async Task ConnectMachineAsync(DiscoveredMachine machine)
    {
        // Any scan in progress stops before connecting, so discovery traffic does not run
        // alongside the new link.
        StopActiveScan();

        try
        {
            // The previous controller and its subscriptions are torn down before the new one is
            // created.
            await DisconnectCurrentMachineAsync();

            var controller = machine.CreateController(MachineType.Cartesian);

            // The controller goes into the session before Connect. If Connect throws, the catch
            // block can then reach and disconnect it through the session.
            _session.Controller = controller;
            controller.Connection.Connect();

            // The connected flag on list items is changed on the UI thread because the list is
            // bound to the view.
            await Dispatcher.UIThread.InvokeAsync(() => ConnectedMachineMarker.Mark(Machines, machine));

            if (controller is CartesianController cartesian)
                cartesian.Context.Settings.OutdatedFirmware = machine.OutdatedFirmware;

            // Tracking starts after Connect; it sends commands and starts the monitor, so it needs
            // a live connection.
            StartStateTracking(controller, machine.Model);
            SaveLastConnectedCartesianMachine(machine);

            SuccessToastRequested?.Invoke($"Máquina '{machine.Name}' conectada com sucesso.");
            if (machine.OutdatedFirmware)
                WarningToastRequested?.Invoke("Firmware antigo, recomendamos atualizar.");
        }
        catch (Exception)
        {
            // Cleanup after a failed connect. If the normal disconnect also throws, tracking is
            // stopped and the session is cleared directly, so no half-open controller is left
            // behind.
            try
            {
                await DisconnectCurrentMachineAsync();
            }
            catch (Exception)
            {
                StopStateTracking();
                _session.Controller = null;
            }

            ClearConnectedMachines();
            WarningToastRequested?.Invoke($"Não foi possível conectar à máquina '{machine.Name}'.");
        }
    }

    private static void SaveLastConnectedCartesianMachine(DiscoveredMachine machine)
    {
        var settings = Globals.UserSettings.ConnectionSettings;
        // Only Wi-Fi and USB addresses are saved. Other types return before anything is written,
        // leaving the stored last type unchanged.
        switch (machine.ConnType)
        {
            case ConnectionType.WiFi: settings.UltimoConectadoWiFi = machine.Address; break;
            case ConnectionType.Usb: settings.UltimoConectadoUsb = machine.Address; break;
            default: return;
        }

        // The type is stored as its enum name, which GetSavedConnectionTargets parses back
        // case-insensitively.
        settings.UltimoTipoConexaoCartesiano = machine.ConnType.ToString();
        SettingsManager.Instance.Save(Globals.UserSettings);
    }

    private async Task DisconnectMachineAsync(DiscoveredMachine machine)
    {
        try
        {
            // Disconnects whatever controller the session holds; failures are swallowed so the
            // command never faults.
            await DisconnectCurrentMachineAsync();
        }
        catch (Exception)
        {
        }
    }

    private void PublishConnectionUiStatus(string machineName, MachineStatusDisplay status)
    {
        // The bound properties are set on the UI thread. The event below is raised at once on the
        // caller's thread, so its handlers may run off the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            MachineStatusTitle = status.Title;
            MachineStatusSubtitle = status.Subtitle;
            MachineStatusType = status.Type;
        });

        ConnectionUiStatusChanged?.Invoke(machineName, status);
    }

    private void StartStateTracking(IMachineController controller, MachineModel model)
    {
        // Non-Cartesian controllers get no state tracking and no connection monitor.
        if (controller is not CartesianController cartesian)
            return;

        var machineDisplayName = model.GetDescription();
        // For some models the door pin blocks only the laser, and then an open pin counts as a
        // physical block instead of a state change.
        var doorBlocksOnlyLaser = MachineFeatures.DoorBlocksOnlyLaserFor(model);

        // WhenAnyValue emits the current triple at once and again whenever any of the three values
        // changes, so the UI, door and sensor listeners always reflect the latest state.
        _stateSubscription = cartesian.Context.States
            .WhenAnyValue(
                s => s.CurrentState,
                s => s.DoorPinOpen,
                s => s.SensorError)
            .Subscribe(tuple =>
            {
                var (state, doorPinOpen, sensorError) = tuple;
                var bloqueioFisico = doorBlocksOnlyLaser && doorPinOpen;
                PublishConnectionUiStatus(machineDisplayName, TranslateMachineStateForUi(state, bloqueioFisico, sensorError));
                // The door is reported open either by the machine state itself or by the pin on
                // models where it only blocks the laser.
                DoorStateChanged?.Invoke(state == DoorOpen || bloqueioFisico);
                SensorErrorStateChanged?.Invoke(GetSensorErrorMessage(sensorError));
            });

        // Every status-like message restarts the monitor, which is how its timer is reset to zero.
        _grblStatusSubscription = controller.Connection.MessageReceived
            .Where(IsGrblStatusMessage)
            .Subscribe(_ => RestartConnectionMonitor(cartesian));

        // Waits for the first settings that report positive X and Y travel and applies them once;
        // Take(1) stops any later updates.
        _machineAreaSubscription = cartesian.Context.Settings
            .WhenAnyValue(s => s.GrblSettings)
            .Where(settings => settings.MaxTravelXMm is > 0 && settings.MaxTravelYMm is > 0)
            .Take(1)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(settings =>
            {
                var xMm = settings.MaxTravelXMm!.Value.ToString(CultureInfo.InvariantCulture);
                var yMm = settings.MaxTravelYMm!.Value.ToString(CultureInfo.InvariantCulture);
                CartesianWorkArea.Instance.TryApplyMachineInfo(xMm, yMm);

                if (cartesian.Api is LandeVoApi miniApi)
                    miniApi.ApplyWorkspaceOffsets(yMm);
            });

        // In GRBL, "$$" asks the controller to list its settings.
        cartesian.Connection.SendCommand("$$");

        if (cartesian.Api is LandeVoApi miniApi2)
        {
            _sdCardProbeSubscription = ProbeLandeVoFirmware(cartesian, miniApi2);
        }

        if (cartesian.Api is not LandeVoApi)
        {
            // Polls for machine info every 2 seconds, starting at once, and skips ticks while
            // homing or measuring kerf. It stops when info arrives, when info is marked
            // unavailable, or after 15 requests that passed the filter, which takes at least 28
            // seconds.
            _machineInfoRequestSubscription = Observable.Timer(TimeSpan.Zero, TimeSpan.FromSeconds(2))
                .Where(_ => cartesian is not
                {
                    Context:
                    {
                        States:
                        {
                            CurrentState: Home or MeasuringKerf
                        }
                    }
                })
                .TakeWhile(_ => cartesian.Context.Settings.Info is null
                                && cartesian.Context.Settings.MachineInfoUnavailable == false)
                .Take(15)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(
                    _ => (cartesian.Api as ICartesianApi)?.RequestMachineInfo(),
                    () =>
                    {
                        // On completion, info that never arrived is marked unavailable.
                        if (cartesian.Context.Settings.Info is not null) return;
                        cartesian.Context.Settings.MachineInfoUnavailable = true;
                    });
        }

        // Started now so a machine that never sends a status report is still detected as lost.
        RestartConnectionMonitor(cartesian);
    }

    private static IDisposable ProbeLandeVoFirmware(CartesianController cartesian, LandeVoApi miniApi)
    {
        // Shared by both subscriptions below. A classic firmware match stops the probe timer, and
        // the Wi-Fi flag makes the capability change happen once.
        bool classicFirmware = false;
        bool wifiFirmware = false;

        // Received chunks are joined into a rolling buffer of the last 1024 characters, so markers
        // split across chunks still match. For example, 1000 held characters plus a 100-character
        // chunk keep only the last 1024.
        var welcomeSubscription = cartesian.Connection.MessageReceived
            .Scan(string.Empty, (received, chunk) =>
            {
                var combined = received + chunk;
                return combined.Length > 1024 ? combined[^1024..] : combined;
            })
            .Where(received => received.Contains("FW version:", StringComparison.OrdinalIgnoreCase))
            .Subscribe(received =>
            {
                // Classic firmware is only flagged here, so its SD and Wi-Fi capabilities are
                // never set.
                if (Shared.Utils.Common.IsClassicLandeVoFirmware(received))
                {
                    classicFirmware = true;
                    return;
                }

                if (!wifiFirmware)
                {
                    wifiFirmware = true;

                    // Capability flags are changed on the main thread.
                    RxApp.MainThreadScheduler.Schedule(() =>
                        cartesian.Context.Capabilities.HasWifiSettings = true);
                }

                // Either SD marker in the buffer enables the SD capability on both the API and the
                // context.
                if (!received.Contains("SD card detected", StringComparison.OrdinalIgnoreCase)
                    && !received.Contains("SD Card Busy", StringComparison.OrdinalIgnoreCase))
                    return;

                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    miniApi.HasSdCard = true;
                    cartesian.Context.Capabilities.HasSdCard = true;
                });
            });

        // Sends the two probe commands every 2 seconds, starting at once, at most 5 times. It
        // stops early once an SD card is seen or classic firmware is found.
        var sdCardProbeSubscription = Observable.Timer(TimeSpan.Zero, TimeSpan.FromSeconds(2))
            .TakeWhile(_ => miniApi.HasSdCard == false && !classicFirmware)
            .Take(5)
            .Subscribe(_ =>
            {
                cartesian.Connection.SendCommand("[ESP800]");
                cartesian.Connection.SendCommand("[ESP200]");
            });

        // Disposing the result ends both the text watcher and the probe timer.
        return new CompositeDisposable(welcomeSubscription, sdCardProbeSubscription);
    }

    /// <summary>
    /// Each field is cleared after disposal, so repeated calls, as in the connect-failure path, do
    /// nothing more.
    /// </summary>
    private void StopStateTracking()
    {
        _monitorCts?.Cancel();
        _monitorCts = null;
        _grblStatusSubscription?.Dispose();
        _grblStatusSubscription = null;
        _machineAreaSubscription?.Dispose();
        _machineAreaSubscription = null;
        _machineInfoRequestSubscription?.Dispose();
        _machineInfoRequestSubscription = null;
        _sdCardProbeSubscription?.Dispose();
        _sdCardProbeSubscription = null;
        _stateSubscription?.Dispose();
        _stateSubscription = null;
    }

    private async Task DisconnectCurrentMachineAsync()
    {
        // Tracking stops first. The monitor cannot then treat the deliberate disconnect as a lost
        // link and start reconnecting.
        StopStateTracking();

        if (_session.Controller != null)
        {
            await _session.Controller.Connection.DisconnectAsync();
            // The session is cleared only after DisconnectAsync completes. If it throws, the
            // controller stays set and the exception reaches the caller.
            _session.Controller = null;
        }

        ClearConnectedMachines();
        // Resets the page status, the door state and the sensor error to their disconnected
        // values.
        PublishConnectionUiStatus("", MachineStatusDisplay.Uninitialized);
        DoorStateChanged?.Invoke(false);
        SensorErrorStateChanged?.Invoke(null);
    }

    /// <summary>
    /// A GRBL status report such as "&lt;Idle|MPos:0.000,0.000,0.000|FS:0,0&gt;" contains both
    /// characters, while a reply like "ok" does not.
    /// </summary>
    private static bool IsGrblStatusMessage(string message)
        => !string.IsNullOrWhiteSpace(message)
           && message.Contains('<')
           && message.Contains('|');

    /// <summary>
    /// Cancels the running loop and starts a fresh one without awaiting it, so each status report
    /// gives the link a full timeout again.
    /// </summary>
    private void RestartConnectionMonitor(CartesianController cartesian)
    {
        _monitorCts?.Cancel();
        _monitorCts = new CancellationTokenSource();
        _ = MonitorConnectionAsync(cartesian, _monitorCts.Token);
    }

    private async Task MonitorConnectionAsync(CartesianController cartesian, CancellationToken token)
    {
        try
        {
            var timeWithoutStatus = Stopwatch.StartNew();
            // Wi-Fi links get a 5 second allowance; all other links get 1 second.
            var normalStatusTimeout = TimeSpan.FromSeconds(cartesian.Connection is WiFiConnection
                ? WiFiStatusTimeoutSeconds
                : NormalStatusTimeoutSeconds);
            var statusTimeout = normalStatusTimeout;
            var wasUploadInProgress = false;

            // The loop ends as soon as the session holds a different controller or none.
            while (_session.Controller == cartesian)
            {
                // While downloading or listing the SD card, the timer is held at zero and any
                // post-upload allowance is dropped.
                if (cartesian.Connection.IsDownloadInProgress || cartesian.Connection.IsSdListInProgress)
                {
                    statusTimeout = normalStatusTimeout;
                    timeWithoutStatus.Restart();
                }
                else if (cartesian.Connection.IsUploadInProgress)
                {
                    // Uploads hold the timer at zero too, and remember that an upload happened.
                    wasUploadInProgress = true;
                    timeWithoutStatus.Restart();
                }
                else if (wasUploadInProgress)
                {
                    wasUploadInProgress = false;
                    // The first tick after an upload grants the long allowance, since the machine
                    // may stay silent for some time afterwards.
                    statusTimeout = TimeSpan.FromSeconds(PostUploadStatusTimeoutSeconds);
                    timeWithoutStatus.Restart();
                }
                else
                {
                    if (timeWithoutStatus.Elapsed >= statusTimeout)
                        break;

                    // A closed Wi-Fi socket counts as lost after the normal timeout, even while
                    // the longer post-upload allowance is active. For example, with 500 seconds
                    // granted, a closed socket breaks the loop after 5 seconds.
                    if (cartesian.Connection is WiFiConnection { IsSocketOpen: false }
                        && timeWithoutStatus.Elapsed >= normalStatusTimeout)
                        break;
                }

                await Task.Delay(ConnectionMonitorIntervalMs, token);
            }

            // A controller swap during the wait ends the monitor without touching the new
            // controller.
            if (_session.Controller != cartesian)
                return;

            // Setting Closed flows through the state subscription, so the UI shows the
            // no-communication status.
            cartesian.Context.States.CurrentState = Closed;
            var timeLost = Stopwatch.StartNew();

            var retryIntervalMs = ReconnectRetryIntervalMs;
            while (!token.IsCancellationRequested && _session.Controller == cartesian)
            {
                // While the Wi-Fi socket is still open within the grace period, only waits. A late
                // status report will restart the monitor and cancel this loop.
                if (cartesian.Connection is WiFiConnection { IsSocketOpen: true }
                    && timeLost.Elapsed < OpenSocketGrace)
                {
                    await Task.Delay(ConnectionMonitorIntervalMs, token);
                    continue;
                }

                // Retries until a status report restarts the monitor, the controller changes, or
                // tracking stops.
                await TryReconnectAsync(cartesian, token);
                await Task.Delay(retryIntervalMs, token);
                retryIntervalMs = Math.Min(retryIntervalMs * 2, MaxReconnectRetryIntervalMs);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }

    private async Task TryReconnectAsync(CartesianController cartesian, CancellationToken token)
    {
        try
        {
            // Drops queued commands, closes the link, waits 300 ms, reconnects, then waits 3000 ms
            // for a status report.
            cartesian.Connection.CancelPendingCommands();
            await cartesian.Connection.DisconnectAsync();
            await Task.Delay(300, token);

            cartesian.Connection.Connect();
            await Task.Delay(ReconnectProbeTimeoutMs, token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed up so the monitor stops retrying. Other failures are
            // swallowed and the next round tries again.
            throw;
        }
        catch (Exception)
        {
        }
    }

    private static MachineStatusDisplay TranslateMachineStateForUi(
        MachineState state,
        bool doorPinOpen,
        MachineState? sensorError)
    {
        // A subtitle is added only when the base status has none and the state is Idle, Jog, Hold
        // or Home. A sensor error takes precedence over an open door. For example, Idle with
        // SensorErrorWaterLevel yields "Operacional" with the water-level subtitle.
        var status = TranslateMachineStateForUi(state);

        if (status.Subtitle == null && state is Idle or Jog or Hold or Home)
        {
            if (sensorError.HasValue)
                return status with { Subtitle = TranslateMachineStateForUi(sensorError.Value).Subtitle };

            if (doorPinOpen)
                return status with { Subtitle = "Tampa aberta" };
        }

        return status;
    }

    private static MachineStatusDisplay TranslateMachineStateForUi(MachineState state)
    {
        // States not listed here, Unknown included, fall back to the shared disconnected display.
        return state switch
        {
            Idle => new MachineStatusDisplay("Operacional", null, MachineStatusType.Operational),
            Jog => new MachineStatusDisplay("Movimentando", null, MachineStatusType.Working),
            Run => new MachineStatusDisplay("Trabalhando", null, MachineStatusType.Working),
            Hold => new MachineStatusDisplay("Pausado", null, MachineStatusType.Working),
            SensorErrorTemperature => new MachineStatusDisplay("Erro", "Temperatura muito alta", MachineStatusType.Disconnected),
            SensorErrorWaterLevel => new MachineStatusDisplay("Erro", "Nível de água insuficiente", MachineStatusType.Disconnected),
            SensorErrorWaterFlow => new MachineStatusDisplay("Erro", "Fluxo de água insuficiente", MachineStatusType.Disconnected),
            SensorError => new MachineStatusDisplay("Erro", "Verifique os sensores", MachineStatusType.Disconnected),
            Alarm => new MachineStatusDisplay("Alarme", null, MachineStatusType.Disconnected),
            DoorOpen => new MachineStatusDisplay("Porta Aberta", null, MachineStatusType.Working),
            DoorClosed => new MachineStatusDisplay("Porta Fechada", null, MachineStatusType.Working),
            Home => new MachineStatusDisplay("Homing", null, MachineStatusType.Working),
            Closed => new MachineStatusDisplay("Sem comunicação", "Verifique a conexão da máquina", MachineStatusType.Disconnected),
            _ => MachineStatusDisplay.Disconnected
        };
    }

    private static string? GetSensorErrorMessage(MachineState? state)
    {
        // Returns null when there is no error or the state is not a sensor error, which tells
        // listeners to clear any error message.
        return state switch
        {
            SensorErrorTemperature => "Temperatura muito alta. O laser fica bloqueado até a máquina resfriar.",
            SensorErrorWaterLevel => "Nível de água insuficiente. O laser fica bloqueado até completar o reservatório.",
            SensorErrorWaterFlow => "Fluxo de água insuficiente. O laser fica bloqueado; verifique a bomba e as mangueiras.",
            SensorError => "Falha em múltiplos sensores. O laser fica bloqueado; verifique o sistema de refrigeração.",
            _ => null
        };
    }

    private void ClearConnectedMachines()
    {
        // Clears the connected flag on every listed machine, not just the one that was connected.
        foreach (var machine in Machines)
            machine.IsConnected = false;
    }

    private async Task OpenMachineSettingsAsync(DiscoveredMachine machine)
    {
        // A null parameter from the view is ignored.
        if (machine == null)
            return;

        SelectedMachine = machine;
        // The settings panel is shown before loading starts, so it is visible while data loads.
        IsMachineSettingsVisible = true;

        await MachineSettings.LoadForMachineAsync(machine);
    }

    /// <summary>
    /// Passed to MachineSettings as its back callback; it hides the panel and resets the settings
    /// state.
    /// </summary>
    private void BackToMachineList()
    {
        IsMachineSettingsVisible = false;
        SelectedMachine = null;
        MachineSettings.Reset();
    }

    private void OnMachineSettingsToastRequested(string message)
    {
        // Every settings-page message is shown as a success toast.
        SuccessToastRequested?.Invoke(message);
    }
}
