/*
 * Drives the Galvo USB connection screen. It scans for devices through the single GalvoUsb
 * discovery service and collects every machine reported by any injected connection into Machines.
 * From there it connects to, disconnects from or opens the embedded settings for a chosen machine.
 * A connection replaces the session's controller, waits until the API answers and initializes
 * MachineSettings. It then starts a background loop that polls status every 600 ms and reapplies
 * settings when the restart detector reports an API restart. At construction an automatic scan
 * runs once, optionally followed by reconnecting the last saved machine or the first machine
 * found.
 */
using Avalonia.Threading;
using DorleLix.Modules.Galvo.Services.Machine;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.Machine.Api;
using DorleLix.Modules.Shared.Services.Machine.Controller;
using DorleLix.Modules.Shared.Services.Machine.Discovery;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Modules.Shared.Utils;
using DorleLix.Modules.Shared.ViewModels;
using DorleLix.Modules.Shared.Components.Account;
using GalvoGarritixDLL.Models;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DorleLix.Modules.Galvo.Pages.Connection;

/// <summary>Conexão Galvo USB com o <see cref="MachineSettingsViewModel"/> embutido (sem tela separada de configurações).</summary>
public class ConnectionsViewModel : ViewModelBase
{
	/// <summary>
	/// Given the API port as a baseline on each successful connect, then asked by the polling loop
	/// whether a restart happened.
	/// </summary>
	private readonly GalvoApiRestartDetector _apiRestart = new GalvoApiRestartDetector();
	private readonly ISession _session;
	private readonly IProgressService _progressService;
	private readonly GalvoUsbDiscoveryService _galvoUsb;
	/// <summary>
	/// Cancels the running scan; a new source is created on every StartScanAsync and cancelled by
	/// StopScan.
	/// </summary>
	private CancellationTokenSource _cts;
	/// <summary>
	/// Non-null only while a polling loop is active; StopStatusPolling cancels, disposes and clears
	/// it so that a new loop can start.
	/// </summary>
	private CancellationTokenSource _statusPollingCts;
	private const int StatusPollingIntervalMs = 600;
	/// <summary>
	/// Guards TriggerStartupAutoScan so the automatic startup scan runs at most once per instance.
	/// </summary>
	private bool _startupAutoScanTriggered;

	[Reactive] public bool IsScanning { get; set; }
	[Reactive] public bool CanScanMachines { get; set; } = true;
	[Reactive] public int ScanProgress { get; set; }
	[Reactive] public ObservableCollection<DiscoveredMachine> Machines { get; set; } = [];
	[Reactive] public bool IsMachineSettingsVisible { get; set; }
	[Reactive] public DiscoveredMachine SelectedMachine { get; set; }
	[Reactive] public string MachineStatusTitle { get; set; } = MachineStatusDisplay.Uninitialized.Title;
	[Reactive] public string MachineStatusSubtitle { get; set; } = MachineStatusDisplay.Uninitialized.Subtitle;
	[Reactive] public MachineStatusType MachineStatusType { get; set; } = MachineStatusType.Disconnected;

	public MachineSettingsViewModel MachineSettings { get; }
	public GalvoDriverInstallPrompt DriverPrompt { get; }

	/// <summary>Máquinas listadas nesta tela (apenas a linha do dispositivo).</summary>
	public MachineLineGroups Groups { get; }

	public ReactiveCommand<Unit, Unit> ScanGalvoUsbCommand { get; }
	public ReactiveCommand<Unit, Unit> StopScanCommand { get; }
	public ReactiveCommand<DiscoveredMachine, Unit> ConnectCommand { get; }
	public ReactiveCommand<DiscoveredMachine, Unit> DisconnectCommand { get; }
	public ReactiveCommand<DiscoveredMachine, Unit> OpenMachineSettingsCommand { get; }

	public event Action<string, MachineStatusDisplay> ConnectionUiStatusChanged;
	public event Action<string> SuccessToastRequested;

	public ConnectionsViewModel(
		ISession session,
		IProgressService progressService,
		IFileDialogService fileDialogService,
		IEnumerable<IConnections> connections,
		IGalvoUsbDriverProbe driverProbe,
		AccountViewModel account)
	{
		_session = session;
		_progressService = progressService;

		DriverPrompt = new GalvoDriverInstallPrompt(driverProbe);
		// Groups is built over this same Machines collection and the Galvo machine line, which the
		// auto-connect helpers later read back as Groups.Line.
		Groups = new MachineLineGroups(Machines, Globals.MachineLineOf(MachineType.Galvo));

		// BackToMachineList is handed to the settings view as its way back to the machine list.
		MachineSettings = new MachineSettingsViewModel(_session, fileDialogService, account, BackToMachineList);
		MachineSettings.ToastRequested += OnMachineSettingsToastRequested;

		// Progress may be reported from any thread, so it is marshalled to the UI scheduler before
		// ScanProgress changes.
		_progressService.Progress
			.ObserveOn(RxApp.MainThreadScheduler)
			.Subscribe(progress => ScanProgress = progress);

		// Recomputes CanScanMachines whenever a scan starts or ends.
		this.WhenAnyValue(vm => vm.IsScanning)
			.Subscribe(_ => UpdateCanScanMachines());

		// Every injected connection feeds AddMachine, not only the Galvo USB one.
		foreach (var connection in connections)
			connection.OnMachineDiscovered += AddMachine;

		// Single throws unless exactly one connection has the GalvoUsb type, and the cast throws
		// if that connection is not a GalvoUsbDiscoveryService.
		_galvoUsb = (GalvoUsbDiscoveryService)connections.Single(c => c.ConnectionType == ConnectionType.GalvoUsb);

		ScanGalvoUsbCommand = ReactiveCommand.CreateFromTask(StartGalvoUsbScanFromUserAsync);
		StopScanCommand = ReactiveCommand.Create(StopScan);
		ConnectCommand = ReactiveCommand.CreateFromTask<DiscoveredMachine>(ConnectMachineFromUserAsync);
		DisconnectCommand = ReactiveCommand.CreateFromTask<DiscoveredMachine>(DisconnectMachineAsync);
		OpenMachineSettingsCommand = ReactiveCommand.CreateFromTask<DiscoveredMachine>(OpenMachineSettingsAsync);

		UpdateCanScanMachines();
		// Runs last so the commands, subscriptions and discovery handlers already exist when the
		// first scan reports machines.
		TriggerStartupAutoScan();
	}

	private async Task StartGalvoUsbScanFromUserAsync()
	{
		// User-started scans and connects first check for the USB driver; if the install page is
		// opened instead, the action stops here.
		if (await GoToDriverInstallIfMissingAsync())
			return;

		await StartScanAsync(_galvoUsb.Search, "Galvo");
	}

	private async Task ConnectMachineFromUserAsync(DiscoveredMachine machine)
	{
		if (await GoToDriverInstallIfMissingAsync())
			return;

		await ConnectMachineAsync(machine, notifyUser: true);
	}

	/// <summary>
	/// Returns true only when the driver prompt asked for the install page and it was opened, so
	/// callers can abort.
	/// </summary>
	private async Task<bool> GoToDriverInstallIfMissingAsync()
	{
		if (!await DriverPrompt.ShouldGoToInstallPageAsync())
			return false;

		OpenDriverInstallPage();
		return true;
	}

	/// <summary>Abre configurações da máquina exibindo só instalação do driver.</summary>
	private void OpenDriverInstallPage()
	{
		// Clearing SelectedMachine keeps the settings view from being tied to any listed machine
		// while only the driver installer is shown.
		SelectedMachine = null;
		IsMachineSettingsVisible = true;
		MachineSettings.OpenDriverInstallOnly();
	}

	private void TriggerStartupAutoScan()
	{
		if (_startupAutoScanTriggered)
			return;

		_startupAutoScanTriggered = true;
		// Both tasks are started without awaiting, so the scan does not wait for the driver
		// check's result.
		_ = GoToDriverInstallIfMissingAsync();
		_ = StartGalvoUsbScanWithAutoReconnectAsync();
	}

	private async Task StartGalvoUsbScanWithAutoReconnectAsync()
	{
		await StartScanAsync(_galvoUsb.Search, "Galvo");

		// Reconnection is tried only when this user setting is on; the first-found fallback is
		// gated by a second setting.
		if (!Globals.UserSettings.AppSettings.ReestabelecerConexaoGalvoAoAbrirPrograma)
			return;

		await TryReconnectLastGalvoMachineAsync();
		// A controller in the session means the reconnect succeeded, so the first-found fallback
		// is skipped.
		if (_session.Controller is not null)
			return;

		if (Globals.UserSettings.AppSettings.BuscarMaquinasAutomaticamenteAoAbrirPrograma)
			await ConnectFirstScannedMachineAsync();
	}

	private async Task ConnectFirstScannedMachineAsync()
	{
		var machine = GalvoAutoConnectTarget.ForFirstFound(Machines, Groups.Line);
		if (machine is not null)
			await ConnectMachineAsync(machine, notifyUser: true);
	}

	private async Task StartScanAsync(Func<CancellationToken, Task> searchFunc, string logLabel)
	{
		// A scan request while another scan runs is ignored, not queued.
		if (IsScanning)
			return;

		_cts = new CancellationTokenSource();
		ScanProgress = 0;
		// Handlers are detached before clearing so that removed machines no longer trigger
		// UpdateCanScanMachines.
		UnsubscribeMachineHandlers();
		// Every scan starts from an empty list, including any machine that was marked connected.
		Machines.Clear();

		IsScanning = true;
		try
		{
			// Cancellation and any search failure are swallowed; the finally block always resets
			// the scanning flag and the progress.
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
			IsScanning = false;
			ScanProgress = 0;
		}
	}

	private void StopScan()
	{
		if (!IsScanning)
			return;

		_cts?.Cancel();
		// IsScanning is cleared at once instead of waiting for the search to observe the token;
		// StartScanAsync's finally clears it again later.
		IsScanning = false;
	}

	private void AddMachine(DiscoveredMachine discoveredMachine)
	{
		// Discovery events may arrive on background threads, so the call re-posts itself to the UI
		// thread before touching the bound Machines collection.
		if (!Dispatcher.UIThread.CheckAccess())
		{
			Dispatcher.UIThread.Post(() => AddMachine(discoveredMachine));
			return;
		}

		// Duplicates are filtered with Contains, using DiscoveredMachine's equality, so a device
		// reported twice is added and subscribed once.
		if (!Machines.Contains(discoveredMachine))
		{
			Machines.Add(discoveredMachine);
			discoveredMachine.PropertyChanged += OnMachinePropertyChanged;
			UpdateCanScanMachines();
		}
	}

	private void OnMachinePropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		// Only the two flags that feed CanScanMachines trigger a recompute.
		if (e.PropertyName is nameof(DiscoveredMachine.IsConnected) or nameof(DiscoveredMachine.IsConnecting))
			UpdateCanScanMachines();
	}

	private void UnsubscribeMachineHandlers()
	{
		foreach (var machine in Machines)
			machine.PropertyChanged -= OnMachinePropertyChanged;
	}

	private void UpdateCanScanMachines()
	{
		// Example: with IsScanning false but one machine whose IsConnecting is true, the result is
		// false, so scanning stays blocked until that attempt ends.
		CanScanMachines = !IsScanning && !Machines.Any(machine => machine.IsConnected || machine.IsConnecting);
	}

	private async Task ConnectMachineAsync(DiscoveredMachine machine, bool notifyUser)
	{
		// Ignores a second connect of the same machine while its first attempt is still running.
		if (machine.IsConnecting)
			return;

		// Polling is stopped first so the old loop stops reading the controller that is about to
		// be replaced.
		StopStatusPolling();
		SetConnectingMachine(machine);
		try
		{
			try
			{
				// The session holds one controller, so any current connection is closed before a
				// new one is created.
				if (_session.Controller is not null)
				{
					await _session.Controller.Connection.DisconnectAsync();
					_session.Controller = null;
				}

				var controller = machine.CreateController(MachineType.Galvo);
				_session.Controller = controller;

				// Galvo connections use their async connect; any other connection type falls back
				// to the synchronous Connect.
				if (controller.Connection is GalvoConnection galvoConnection)
					await galvoConnection.ConnectAsync();
				else
					controller.Connection.Connect();

				// Settings are read only after the API answers; a timeout here jumps to the catch,
				// which undoes the connection.
				await WaitForApiReadyAsync();
				await MachineSettings.InitializeAsync(machine);

				if (_session.Controller?.Api is GalvoApi api)
					_apiRestart.Reset(api.ApiPort);

				await UpdateUiConnectionStatusAsync(machine.Name, machine.Model);
				StartStatusPolling(machine.Model);
				MarkConnectedMachine(machine);
				// Persists address and model so TryReconnectLastGalvoMachineAsync can find this
				// machine on the next start.
				SaveLastConnectedGalvoMachine(machine);

				GalvoWorkArea.Instance.TryApplyModel(machine.Model);

				if (notifyUser)
					SuccessToastRequested?.Invoke($"Máquina '{machine.Name}' conectada com sucesso.");
			}
			catch (Exception e)
			{
				_ = e;
				// Any failure tears down the half-built connection: polling stops, the controller
				// is disconnected with errors ignored and then cleared, flags reset, and the
				// status shows uninitialized.
				StopStatusPolling();
				if (_session.Controller is not null)
				{
					try
					{
						await _session.Controller.Connection.DisconnectAsync();
					}
					catch (Exception)
					{
					}

					_session.Controller = null;
				}

				ClearConnectedMachines();
				PublishConnectionUiStatus("", MachineStatusDisplay.Uninitialized);
			}
		}
		finally
		{
			// The connecting flag is cleared on success and failure alike, which lets
			// OnMachinePropertyChanged re-enable scanning.
			ClearConnectingMachines();
		}
	}

	private async Task TryReconnectLastGalvoMachineAsync()
	{
		// Skipped when something is already connected or connecting, so an active session is never
		// replaced.
		if (_session.Controller is not null || Machines.Any(m => m.IsConnected || m.IsConnecting))
			return;

		var machine = GalvoAutoConnectTarget.ForReconnect(
			Machines,
			Groups.Line,
			Globals.UserSettings.ConnectionSettings.UltimoConectadoGalvoAddress,
			Globals.UserSettings.ConnectionSettings.UltimoConectadoGalvoModel);
		if (machine is null)
			return;

		await ConnectMachineAsync(machine, notifyUser: true);
	}

	private static void SaveLastConnectedGalvoMachine(DiscoveredMachine machine)
	{
		// A null address is stored as an empty string; the model is stored by its enum name.
		Globals.UserSettings.ConnectionSettings.UltimoConectadoGalvoAddress = machine.Address ?? "";
		Globals.UserSettings.ConnectionSettings.UltimoConectadoGalvoModel = machine.Model.ToString();
		SettingsManager.Instance.Save(Globals.UserSettings);
	}

	private async Task DisconnectMachineAsync(DiscoveredMachine machine)
	{
		try
		{
			StopStatusPolling();
			if (_session.Controller is not null)
			{
				await _session.Controller.Connection.DisconnectAsync();
				_session.Controller = null;
			}

			ClearConnectedMachines();
			PublishConnectionUiStatus("", MachineStatusDisplay.Uninitialized);

			// If the settings view is showing this machine, it is closed and reset.
			if (SelectedMachine == machine)
				BackToMachineList();
		}
		catch (Exception)
		{
		}
	}

	private void MarkConnectedMachine(DiscoveredMachine connectedMachine)
	{
		foreach (var machine in Machines)
			machine.IsConnected = machine == connectedMachine;
	}

	private void SetConnectingMachine(DiscoveredMachine connectingMachine)
	{
		foreach (var machine in Machines)
			machine.IsConnecting = machine == connectingMachine;
	}

	private void ClearConnectingMachines()
	{
		foreach (var machine in Machines)
			machine.IsConnecting = false;
	}

	private void ClearConnectedMachines()
	{
		foreach (var machine in Machines)
			machine.IsConnected = false;
	}

	/// <summary>A API pode não responder logo após conectar — retenta antes de ler configurações.</summary>
	private async Task WaitForApiReadyAsync(int maxAttempts = 30, int delayMs = 500)
	{
		// APIs that are not GalvoApi are not waited on.
		if (_session.Controller?.Api is not GalvoApi api)
			return;

		// With the defaults this tries up to 30 times with 500 ms after each failure, about 15
		// seconds, before throwing TimeoutException.
		for (var attempt = 0; attempt < maxAttempts; attempt++)
		{
			try
			{
				// GetSettingsPathAsync serves as the readiness probe; any exception counts as not
				// ready yet.
				await api.GetSettingsPathAsync();
				return;
			}
			catch
			{
				await Task.Delay(delayMs);
			}
		}

		throw new TimeoutException("API da máquina não ficou disponível a tempo.");
	}

	private async Task UpdateUiConnectionStatusAsync(string machineName, MachineModel model)
	{
		if (_session.Controller?.Api is not GalvoApi api)
			return;

		try
		{
			var status = await api.GetMachineStatusAsync();
			var machineDisplayName = Common.GetDescription(model);
			var display = TranslateMachineStatusForUi(status.StatusStr);
			PublishMachineStatus(status.Status);
			PublishConnectionUiStatus(machineDisplayName, display);
		}
		catch (Exception)
		{
			// A failed read only marks the controller disconnected; the displayed status text
			// stays as it was.
			PublishMachineStatus(MachineStatus.MachineStatusEnum.disconnected);
		}
	}

	private void PublishMachineStatus(MachineStatus.MachineStatusEnum status)
	{
		// Only a GalvoController carries the States object; other controllers are left unchanged.
		if (_session.Controller is GalvoController galvo)
			galvo.States.CurrentStatus = status;
	}

	/// <summary>Atualiza o status da máquina a cada 600 ms enquanto há conexão GalvoApi.</summary>
	private void StartStatusPolling(MachineModel model)
	{
		StopStatusPolling();

		if (_session.Controller?.Api is not GalvoApi)
			return;

		var machineDisplayName = Common.GetDescription(model);
		_statusPollingCts = new CancellationTokenSource();
		var token = _statusPollingCts.Token;

		// The loop runs on the thread pool. It ends when the token is cancelled, a cancellation
		// exception surfaces, or the session no longer holds a GalvoApi.
		_ = Task.Run(async () =>
		{
			while (!token.IsCancellationRequested)
			{
				try
				{
					if (_session.Controller?.Api is not GalvoApi api)
						break;

					// On a detected restart, settings are reapplied on the UI thread, and the loop
					// waits for that before reading status.
					if (_apiRestart.HasRestarted(api.ApiPort))
						await Dispatcher.UIThread.InvokeAsync(() => ReapplyAfterApiRestartAsync(model));

					var status = await api.GetMachineStatusAsync();
					var display = TranslateMachineStatusForUi(status.StatusStr);
					PublishMachineStatus(status.Status);
					PublishConnectionUiStatus(machineDisplayName, display);
				}
				catch (OperationCanceledException)
				{
					break;
				}
				catch (Exception)
				{
					// Other errors mark the machine disconnected but keep the loop running, so
					// status recovers once the API answers again.
					PublishMachineStatus(MachineStatus.MachineStatusEnum.disconnected);
				}

				try
				{
					// The delay honours the token so StopStatusPolling ends the loop without
					// waiting out the interval.
					await Task.Delay(StatusPollingIntervalMs, token);
				}
				catch (OperationCanceledException)
				{
					break;
				}
			}
		}, token);
	}

	/// <summary>Após reinício da API Galvo, reaplica correção, configurações e offsets na máquina.</summary>
	private async Task ReapplyAfterApiRestartAsync(MachineModel model)
	{
		try
		{
			// The restarted API gets the same readiness wait as a fresh connection before settings
			// are pushed.
			await WaitForApiReadyAsync();
			await MachineSettings.ReapplyToApiAfterRestartAsync(model);
			SuccessToastRequested?.Invoke(
				"A comunicação com a máquina foi reiniciada: arquivo de correção, configurações e offsets foram reaplicados.");
		}
		catch (Exception)
		{
			// Failure is reported through the same SuccessToastRequested event, asking the user to
			// reconnect.
			SuccessToastRequested?.Invoke(
				"A comunicação com a máquina foi reiniciada e não foi possível reaplicar as configurações. Reconecte a máquina.");
		}
	}

	private void StopStatusPolling()
	{
		if (_statusPollingCts is null)
			return;

		_statusPollingCts.Cancel();
		_statusPollingCts.Dispose();
		_statusPollingCts = null;
	}

	private void PublishConnectionUiStatus(string machineName, MachineStatusDisplay status)
	{
		// The bound properties are set on the UI thread because polling calls this from a
		// background task; the event itself is raised on the caller's thread.
		Dispatcher.UIThread.Post(() =>
		{
			MachineStatusTitle = status.Title;
			MachineStatusSubtitle = status.Subtitle;
			MachineStatusType = status.Type;
		});

		ConnectionUiStatusChanged?.Invoke(machineName, status);
	}

	/// <summary>
	/// Estados mapeados:
	/// <list type="bullet">
	/// <item><description><c>connected - idle</c> → Operacional.</description></item>
	/// <item><description><c>connected - busy</c> → Trabalhando.</description></item>
	/// <item><description><c>disconnected - disconnected</c> → Desconectada.</description></item>
	/// <item><description>Demais → o valor recebido da máquina é dividido no hífen em título e subtítulo, sem tradução.</description></item>
	/// </list>
	/// </summary>
	private static MachineStatusDisplay TranslateMachineStatusForUi(string statusStr)
	{
		if (string.IsNullOrWhiteSpace(statusStr))
			return MachineStatusDisplay.Disconnected;

		// Example: input  "Connected - Idle"  with surrounding spaces and quotes loses the spaces,
		// then the quotes, then the case, becoming connected - idle, which maps to Operacional.
		var status = statusStr.Trim().Trim('"').ToLowerInvariant();

		return status switch
		{
			"connected - idle" => new MachineStatusDisplay("Operacional", type: MachineStatusType.Operational),
			"connected - busy" => new MachineStatusDisplay("Trabalhando", type: MachineStatusType.Working),
			"disconnected - disconnected" => MachineStatusDisplay.Disconnected,
			_ => SplitOnHyphen(status),
		};
	}

	/// <summary>Divide o valor da máquina no hífen em título e subtítulo, exibindo os dois como veio.</summary>
	private static MachineStatusDisplay SplitOnHyphen(string status)
	{
		// Splits at the first hyphen. For example, "connected - error" gives title "connected" and
		// subtitle "error", "ready -" gives a null subtitle, and "error" alone becomes a title
		// only.
		var separator = status.IndexOf('-');
		if (separator < 0)
			return new MachineStatusDisplay(status);

		var title = status[..separator].Trim();
		var subtitle = status[(separator + 1)..].Trim();
		return new MachineStatusDisplay(title, string.IsNullOrWhiteSpace(subtitle) ? null : subtitle);
	}

	private async Task OpenMachineSettingsAsync(DiscoveredMachine machine)
	{
		// The command may be invoked with null; nothing opens then.
		if (machine is null)
			return;

		SelectedMachine = machine;
		IsMachineSettingsVisible = true;
		await MachineSettings.RefreshViewOnlyAsync(machine);
	}

	/// <summary>Abre as configurações com a aba Terminal já selecionada.</summary>
	public async Task<bool> OpenTerminalForConnectedMachineAsync()
	{
		// When settings are already open, only the tab changes, for whichever machine or mode is
		// shown.
		if (IsMachineSettingsVisible)
		{
			MachineSettings.SelectedSettingsTabIndex = 8;
			return true;
		}

		var connectedMachine = Machines.FirstOrDefault(m => m.IsConnected);
		if (connectedMachine is not null)
		{
			await OpenMachineSettingsAsync(connectedMachine);
			MachineSettings.SelectedSettingsTabIndex = 8;
			return true;
		}

		// With no connected machine, settings open in terminal-only mode with no selected machine.
		SelectedMachine = null;
		IsMachineSettingsVisible = true;
		MachineSettings.OpenTerminalOnly();
		return true;
	}

	private void BackToMachineList()
	{
		// MachineSettings.Reset runs after hiding the view, so the next open starts from its reset
		// state.
		IsMachineSettingsVisible = false;
		SelectedMachine = null;
		MachineSettings.Reset();
	}

	private void OnMachineSettingsToastRequested(string message)
	{
		// Toasts from the settings view are forwarded through the same event as this class's own
		// messages.
		SuccessToastRequested?.Invoke(message);
	}
}
