/*
 * Drives the galvo machine settings screen. It loads the machine's settings file, correction file
 * and marking parameters into bindable properties, writes edits back to the controller API and to
 * per-model cache files, and exposes ESP Bluetooth, Z-axis module, firmware OTA, light-offset
 * test, field calibration and test-suite actions as commands. InitializeAsync or
 * RefreshViewOnlyAsync fills the fields for a machine with _isApplyingMachineParameters set and
 * _isAutoSaveEnabled cleared, and only turns saving on when it finishes. Property changes then
 * flow through reactive pipelines that save at once (toggles and modes) or after a one-second
 * throttle (numeric fields). SaveParametersAsync runs its writes one at a time behind a one-slot
 * semaphore, and Reset clears machine-specific state before returning to the machine list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Threading;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DorleLix.Modules.Galvo.Services.Machine;
using DorleLix.Modules.Galvo.Calibration;
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Components.MachineTests;
using DorleLix.Modules.Shared.Components.Terminal;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.Machine.Discovery;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Modules.Shared.Utils;
using static DorleLix.Modules.Shared.Utils.Common;
using static DorleLix.Modules.Shared.Utils.Globals;
using DorleLix.Modules.Shared.ViewModels;
using GalvoGarritixDLL.Models;
using GalvoGarritixDLL.Utils.Enums;
using IconPacks.Avalonia.Lucide;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;

namespace DorleLix.Modules.Galvo.Pages.Connection;

public class MachineSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Positions written into SelectedSettingsTabIndex: OpenTerminalOnly jumps to 8 and
    /// OpenDriverInstallOnly jumps to 6. InitializeAsync, RefreshViewOnlyAsync and Reset set the
    /// index back to 0.
    /// </summary>
    public const int TerminalSettingsTabIndex = 8;
    public const int DriverSettingsTabIndex = 6;
    private readonly ISession _session;
    private readonly IFileDialogService _fileDialogService;
    private readonly AccountViewModel _account;
    private readonly Action _backToMachineList;
    /// <summary>
    /// Feeds the throttled save pipeline. Every numeric field edit pushes a Unit here, and
    /// SetupAutoSave calls SaveParametersAsync only after one second passes with no further push.
    /// </summary>
    private readonly Subject<Unit> _textAutoSaveSubject = new();
    /// <summary>
    /// One slot, so overlapping calls to SaveParametersAsync run SetParametersAsync and the cache
    /// write one after another. These calls can come from the throttled pipeline, the immediate
    /// pipeline, the save commands and the light test.
    /// </summary>
    private readonly SemaphoreSlim _saveSemaphore = new(1, 1);
    /// <summary>
    /// Uses absolute (G90) millimetre (G21) coordinates. The laser is off (M5 S0) for the move to
    /// (-5,-5), then on (M3 S1) to trace the four sides of a 10 mm square centred on the origin,
    /// then off again. StartLightOffsetTestAsync writes this text to disk and runs it as a light
    /// job.
    /// </summary>
    private const string LightOffsetTestGCode = """
; TelraVik - teste de offset do Light 10 x 10 mm
G90
G21
M5 S0
G1 X-5 Y-5
M3 S1
G1 X5 Y-5
G1 X5 Y5
G1 X-5 Y5
G1 X-5 Y-5
M5 S0
""";
    /// <summary>
    /// Selects the per-model cache file names (through GalvoMachineFileResolver.CacheKey), the
    /// bundled files, ExpectedEspBluetoothName and HasEsp. The load methods overwrite it and Reset
    /// returns it to DuePulsa.
    /// </summary>
    private MachineModel _currentMachineModel = MachineModel.DuePulsa;
    /// <summary>
    /// Holds the unsubscribe actions for the terminal handlers attached to the current GalvoApi.
    /// Disposing it detaches them, so calling AttachTerminalLogging again does not double the
    /// terminal lines.
    /// </summary>
    private CompositeDisposable? _machineSubscriptions;
    /// <summary>
    /// True while fields are being filled from the machine, the cache or the template. CanAutoSave
    /// then returns false, so those values are not echoed back to the controller as edits.
    /// </summary>
    private bool _isApplyingMachineParameters;
    /// <summary>
    /// Starts false and becomes true only in the finally blocks of the load and restore methods.
    /// Until then no pipeline or SaveNowAsync writes anything.
    /// </summary>
    private bool _isAutoSaveEnabled;
    /// <summary>
    /// Calibration info last read from the current correction file. ApplyCorCalibration copies its
    /// geometry into the fields; the value is null when nothing could be read.
    /// </summary>
    private CalibratedCorInfo? _corCalibration;

    public string EspFirmwareFilePath
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public bool IsEspFirmwareUpdateRunning
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public double EspFirmwareUpdateProgress
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string EspFirmwareUpdateStatusText
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Shows a placeholder while no file is chosen. Because it is computed, setting
    /// EspFirmwareFilePath does not notify it, so SelectEspFirmwareFileAsync raises this name by
    /// hand.
    /// </summary>
    public string EspFirmwareFilePathDisplay => string.IsNullOrWhiteSpace(EspFirmwareFilePath)
        ? "Nenhum firmware selecionado"
        : NormalizePathForDisplay(EspFirmwareFilePath);

    public ReactiveCommand<Unit, Unit> SelectEspFirmwareFileCommand { get; }
    public ReactiveCommand<Unit, Unit> UpdateEspFirmwareCommand { get; }

    /// <summary>
    /// Lists BLE devices through the controller and keeps only those whose name starts, ignoring
    /// case, with ExpectedEspBluetoothName, sorted by name and then by address. IsEspBluetoothBusy
    /// keeps scan, connect, disconnect and OTA from overlapping: a call made while it is set
    /// returns without a message.
    /// </summary>
    private async Task ScanEspBluetoothAsync()
    {
        var api = GetGalvoApi();
        if (api is null || IsEspBluetoothBusy)
        {
            return;
        }

        IsEspBluetoothBusy = true;
        IsEspBluetoothScanning = true;
        EspBluetoothStatusText = $"Buscando dispositivos {ExpectedEspBluetoothName}...";

        try
        {
            var discoveredDevices = await api.GetEspBluetoothScanAsync();
            var expectedName = ExpectedEspBluetoothName;
            var filteredDevices = discoveredDevices
                .Where(device => !string.IsNullOrWhiteSpace(device.Name) &&
                                 device.Name!.StartsWith(expectedName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(device => device.Name)
                .ThenBy(device => device.Address)
                .ToList();

            // The existing collection is cleared and refilled in place rather than replaced, so
            // views bound to EspBluetoothDevices see the change through its collection
            // notifications.
            EspBluetoothDevices.Clear();
            foreach (var device in filteredDevices)
            {
                EspBluetoothDevices.Add(device);
            }

            // Prefers the device whose address matches the saved EspBluetoothAddress, ignoring
            // case, and otherwise takes the first in sorted order. For example, if the saved
            // address belongs to the second listed device, that one is selected. An empty list
            // gives null.
            SelectedEspBluetoothDevice = filteredDevices
                .FirstOrDefault(device => string.Equals(device.Address, UserSettings.ConnectionSettings.EspBluetoothAddress, StringComparison.OrdinalIgnoreCase))
                ?? filteredDevices.FirstOrDefault();

            EspBluetoothStatusText = filteredDevices.Count > 0
                ? $"{filteredDevices.Count} dispositivo(s) {expectedName} encontrado(s)"
                : $"Nenhum dispositivo {expectedName} encontrado";
        }
        catch (Exception ex)
        {
            EspBluetoothStatusText = $"Falha ao buscar BLE: {ex.Message}";
        }
        finally
        {
            // Both flags are cleared even after a failed scan, so the BLE commands become usable
            // again.
            IsEspBluetoothScanning = false;
            IsEspBluetoothBusy = false;
        }
    }

    /// <summary>
    /// The missing-selection check runs before the API and busy checks, so the user always gets a
    /// hint when nothing is selected. A connected status saves the device as the last one; the
    /// toast takes the name and address from the status and falls back to the selection.
    /// </summary>
    private async Task ConnectSelectedEspBluetoothAsync()
    {
        if (SelectedEspBluetoothDevice is null)
        {
            EspBluetoothStatusText = "Selecione um dispositivo BLE";
            return;
        }

        var api = GetGalvoApi();
        if (api is null || IsEspBluetoothBusy)
        {
            return;
        }

        IsEspBluetoothBusy = true;
        EspBluetoothStatusText = $"Conectando em {FormatEspBluetoothDevice(SelectedEspBluetoothDevice.Name, SelectedEspBluetoothDevice.Address)}...";

        try
        {
            var status = await api.ConnectEspBluetoothAsync(new EspBluetoothConnectRequest
            {
                Address = SelectedEspBluetoothDevice.Address ?? string.Empty,
                Name = SelectedEspBluetoothDevice.Name ?? string.Empty
            });
            // Passing the selection as fallback fills any name or address that the controller's
            // status leaves blank before the device is persisted.
            ApplyEspBluetoothStatus(status, SelectedEspBluetoothDevice);
            ToastRequested?.Invoke($"BLE conectado: {FormatEspBluetoothDevice(ResolveEspBluetoothName(status, SelectedEspBluetoothDevice), ResolveEspBluetoothAddress(status, SelectedEspBluetoothDevice))}");
        }
        catch (Exception ex)
        {
            EspBluetoothStatusText = $"Falha ao conectar BLE: {ex.Message}";
            // Reads the status again after a failed connect. If that read succeeds, its text
            // replaces the failure message set just above and the connected flag follows the
            // controller. If it also fails, the failure message stays.
            try
            {
                var status = await api.GetEspBluetoothStatusAsync();
                ApplyEspBluetoothStatus(status, SelectedEspBluetoothDevice);
            }
            catch
            {
            }
        }
        finally
        {
            IsEspBluetoothBusy = false;
        }
    }

    /// <summary>
    /// No fallback device is passed, so the name shown comes from the status fields or, failing
    /// those, from ExpectedEspBluetoothName.
    /// </summary>
    private async Task DisconnectEspBluetoothAsync()
    {
        var api = GetGalvoApi();
        if (api is null || IsEspBluetoothBusy)
        {
            return;
        }

        IsEspBluetoothBusy = true;
        try
        {
            var status = await api.DisconnectEspBluetoothAsync();
            ApplyEspBluetoothStatus(status);
            ToastRequested?.Invoke("BLE desconectado.");
        }
        catch (Exception ex)
        {
            EspBluetoothStatusText = $"Falha ao desconectar BLE: {ex.Message}";
        }
        finally
        {
            IsEspBluetoothBusy = false;
        }
    }

    /// <summary>
    /// Pushes the saved AutoConnect, address and name from user settings to the controller, then
    /// reads the status back. It does not check IsEspBluetoothBusy. It runs on load through
    /// ApplyEspForCurrentModelAsync and, without being awaited, whenever IsEspBluetoothAutoConnect
    /// changes. Errors end up only in EspBluetoothStatusText.
    /// </summary>
    private async Task ApplyEspBluetoothSettingsAsync()
    {
        var api = GetGalvoApi();
        if (api is null)
        {
            EspBluetoothStatusText = "Conecte a máquina para gerenciar o BLE";
            return;
        }

        try
        {
            var connectionSettings = UserSettings.ConnectionSettings;
            await api.SetEspBluetoothSettingsAsync(new EspBluetoothOptions
            {
                AutoConnect = connectionSettings.EspBluetoothAutoConnect,
                Address = connectionSettings.EspBluetoothAddress,
                Name = connectionSettings.EspBluetoothName
            });
            var status = await api.GetEspBluetoothStatusAsync();
            ApplyEspBluetoothStatus(status);
        }
        catch (Exception ex)
        {
            EspBluetoothStatusText = $"Configuração BLE indisponível: {ex.Message}";
        }
    }

    /// <summary>
    /// Opens a picker filtered to *.bin; cancelling leaves the previous selection as it was. A new
    /// file resets the progress bar to 0.
    /// </summary>
    private async Task SelectEspFirmwareFileAsync()
    {
        var filePath = await PickFilePathAsync(
            "Selecionar firmware ESP",
            "Firmware ESP",
            "*.bin");
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        EspFirmwareFilePath = filePath;
        EspFirmwareUpdateProgress = 0;
        EspFirmwareUpdateStatusText = $"Firmware selecionado: {Path.GetFileName(filePath)}";
        this.RaisePropertyChanged(nameof(EspFirmwareFilePathDisplay));
    }

    /// <summary>
    /// Checks its preconditions in order. A missing API or a BLE or OTA operation already running
    /// returns silently; a disconnected BLE or a missing file sets a message. During the upload,
    /// PollEspFirmwareProgressAsync runs at the same time and updates the progress bar and text.
    /// </summary>
    private async Task UpdateEspFirmwareAsync()
    {
        var api = GetGalvoApi();
        if (api is null || IsEspBluetoothBusy || IsEspFirmwareUpdateRunning)
        {
            return;
        }

        if (!IsEspBluetoothConnected)
        {
            EspFirmwareUpdateStatusText = "Conecte o BLE antes de atualizar.";
            return;
        }

        if (string.IsNullOrWhiteSpace(EspFirmwareFilePath) || !File.Exists(EspFirmwareFilePath))
        {
            EspFirmwareUpdateStatusText = "Selecione um arquivo .bin valido.";
            return;
        }

        IsEspBluetoothBusy = true;
        IsEspFirmwareUpdateRunning = true;
        EspFirmwareUpdateProgress = 0;
        EspFirmwareUpdateStatusText = "Enviando firmware via BLE...";

        // The token exists only to end the polling loop. It is cancelled in finally whether the
        // upload succeeds or throws.
        using var progressCancellation = new CancellationTokenSource();
        var progressTask = PollEspFirmwareProgressAsync(api, progressCancellation.Token);

        try
        {
            var result = await api.UpdateEspFirmwareOverBluetoothAsync(EspFirmwareFilePath);
            // Set to 100 once the upload call returns, whatever value the last poll reported.
            EspFirmwareUpdateProgress = 100;
            EspFirmwareUpdateStatusText = $"Firmware enviado ({FormatBytes(result.FirmwareSize)}, CRC {result.Crc32}) em {result.ElapsedSeconds:0.0}s. ESP reiniciando.";
            // The flag is cleared here because the ESP restarts after receiving firmware and the
            // link must be made again, as the status text tells the user.
            IsEspBluetoothConnected = false;
            EspBluetoothStatusText = "Firmware enviado. Aguarde o ESP reiniciar e reconecte o BLE.";
            ToastRequested?.Invoke("Firmware enviado por BLE.");
        }
        catch (Exception ex)
        {
            // FormatExceptionMessage uses the exception type name when the message is blank, so
            // the text never ends with an empty reason.
            EspFirmwareUpdateStatusText = $"Falha no OTA BLE: {FormatExceptionMessage(ex)}";
        }
        finally
        {
            // Cancels and then awaits the poller, so no poll can write progress after the flags
            // below are cleared. Task.Delay ends with a TaskCanceledException, which derives from
            // OperationCanceledException and is caught here.
            progressCancellation.Cancel();
            try
            {
                await progressTask;
            }
            catch (OperationCanceledException)
            {
            }

            IsEspFirmwareUpdateRunning = false;
            IsEspBluetoothBusy = false;
        }
    }

    /// <summary>
    /// Reads the OTA status, applies it, and waits 500 ms, until the token is cancelled. The token
    /// reaches Task.Delay, so cancellation ends the wait at once; the API call itself takes no
    /// token. Cancellation is rethrown to end the loop, and every other error is dropped.
    /// </summary>
    private async Task PollEspFirmwareProgressAsync(GalvoApi api, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var status = await api.GetFirmwareOtaStatusAsync();
                ApplyEspFirmwareOtaStatus(status);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // O ESP reinicia ao finalizar e pode derrubar o BLE; o status da execucao fica na resposta original.
            }

            await Task.Delay(500, cancellationToken);
        }
    }

    /// <summary>
    /// A status with TotalBytes of zero or less leaves the bar and the text unchanged, so an empty
    /// status cannot reset them.
    /// </summary>
    private void ApplyEspFirmwareOtaStatus(FirmwareOtaStatus status)
    {
        if (status.TotalBytes <= 0)
        {
            return;
        }

        EspFirmwareUpdateProgress = ClampPercent(status.Percent);
        EspFirmwareUpdateStatusText = BuildEspFirmwareStatusText(status);
    }

    /// <summary>
    /// Matches the stages "done" and "error" ignoring case; any other stage is shown as progress.
    /// For example, Percent 42.37, BytesSent 524288, TotalBytes 1258291 and ElapsedSeconds 6.04
    /// give "Enviando firmware via BLE: 42.4% (512.0 KB/1.20 MB) - 6.0s".
    /// </summary>
    private static string BuildEspFirmwareStatusText(FirmwareOtaStatus status)
    {
        var clampedPercent = ClampPercent(status.Percent);
        var bytesSentText = FormatBytes(status.BytesSent);
        var totalBytesText = FormatBytes(status.TotalBytes);
        var elapsedSeconds = status.ElapsedSeconds;

        if (string.Equals(status.Stage, "done", StringComparison.OrdinalIgnoreCase))
        {
            return $"Firmware enviado ({totalBytesText}) em {elapsedSeconds:0.0}s.";
        }

        if (string.Equals(status.Stage, "error", StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(status.Error)
                ? "Falha no OTA BLE."
                : $"Falha no OTA BLE: {status.Error}";
        }

        return $"Enviando firmware via BLE: {clampedPercent:0.0}% ({bytesSentText}/{totalBytesText}) - {elapsedSeconds:0.0}s";
    }

    private static string FormatExceptionMessage(Exception ex)
    {
        if (!string.IsNullOrWhiteSpace(ex.Message))
        {
            return ex.Message;
        }

        return ex.GetType().Name;
    }

    /// <summary>
    /// Keeps a percentage within 0 to 100: 104.5 becomes 100, -3 becomes 0, and 57 is returned
    /// unchanged.
    /// </summary>
    private static double ClampPercent(double value)
    {
        if (value < 0)
        {
            return 0;
        }

        if (value > 100)
        {
            return 100;
        }

        return value;
    }

    /// <summary>
    /// Uses binary units: 1048576 bytes and up are shown in MB with two decimals, 1024 and up in KB
    /// with one decimal, and anything smaller in bytes. For example, 1536 gives "1.5 KB" and 1023
    /// gives "1023 B". The decimal separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024 * 1024)
        {
            return $"{bytes / 1024d / 1024d:0.00} MB";
        }

        if (bytes >= 1024)
        {
            return $"{bytes / 1024d:0.0} KB";
        }

        return $"{bytes} B";
    }

    /// <summary>
    /// Trims the name before checking it, so input of only spaces is rejected with a message.
    /// IsZMachineBusy is the guard shared with ApplyZMachineSettingsAsync and the refresh command.
    /// Because busy is already set here, the refresh after saving is called with showBusy false, so
    /// it does not clear the flag early.
    /// </summary>
    private async Task ApplyZBluetoothNameAsync()
    {
        var api = GetGalvoApi();
        if (api is null || IsZMachineBusy)
        {
            return;
        }

        var name = ZMachineBluetoothName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            ZMachineStatusText = "Informe um nome Bluetooth para salvar";
            return;
        }

        IsZMachineBusy = true;
        try
        {
            await api.SetZBluetoothNameAsync(name);
            ToastRequested?.Invoke("Nome Bluetooth salvo.");
            await RefreshZMachineStatusCoreAsync(showBusy: false);
        }
        catch (Exception ex)
        {
            ZMachineStatusText = $"Falha ao salvar nome BLE: {ex.Message}";
        }
        finally
        {
            IsZMachineBusy = false;
        }
    }

    /// <summary>
    /// Every BLE status goes through here: it updates the connected flag, builds the status text
    /// and, only when connected, saves the resolved device as the last one. The optional fallback
    /// device fills in the name or address the status lacks.
    /// </summary>
    private void ApplyEspBluetoothStatus(EspBluetoothStatus status, EspBluetoothDevice? fallbackDevice = null)
    {
        var deviceName = ResolveEspBluetoothName(status, fallbackDevice);
        var deviceAddress = ResolveEspBluetoothAddress(status, fallbackDevice);

        IsEspBluetoothConnected = status.Connected;
        EspBluetoothStatusText = BuildEspBluetoothStatusText(status, deviceName, deviceAddress);

        if (status.Connected)
        {
            SaveEspBluetoothDevice(deviceName, deviceAddress);
        }
    }

    /// <summary>
    /// Writes into the shared UserSettings and saves the whole object. EspBluetoothLastDeviceText
    /// is computed from these values, so it is raised by hand.
    /// </summary>
    private void SaveEspBluetoothDevice(string? name, string? address)
    {
        UserSettings.ConnectionSettings.EspBluetoothAddress = address ?? string.Empty;
        UserSettings.ConnectionSettings.EspBluetoothName = name ?? string.Empty;
        PersistUserSettings();
        this.RaisePropertyChanged(nameof(EspBluetoothLastDeviceText));
    }

    /// <summary>
    /// The order is connected, then a last error, then auto-connect off, then auto-connect active.
    /// For example, a disconnected status with State "idle" and LastError "timeout" gives "BLE
    /// idle: timeout" whatever AutoConnect is.
    /// </summary>
    private string BuildEspBluetoothStatusText(EspBluetoothStatus status, string? deviceName, string? deviceAddress)
    {
        if (status.Connected)
        {
            return $"Conectado em {FormatEspBluetoothDevice(deviceName, deviceAddress)}";
        }

        if (!string.IsNullOrWhiteSpace(status.LastError))
        {
            return $"BLE {status.State}: {status.LastError}";
        }

        if (!status.AutoConnect)
        {
            return $"BLE {status.State}";
        }

        return $"Reconexão automática ativa ({status.State})";
    }

    /// <summary>
    /// Looks for a name in this order: the live device name from the status, the fallback device,
    /// the saved name, and finally ExpectedEspBluetoothName. The result is never blank, unlike
    /// ResolveEspBluetoothAddress, which can return null.
    /// </summary>
    private string ResolveEspBluetoothName(EspBluetoothStatus status, EspBluetoothDevice? fallbackDevice)
    {
        if (!string.IsNullOrWhiteSpace(status.DeviceName))
        {
            return status.DeviceName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(fallbackDevice?.Name))
        {
            return fallbackDevice!.Name!.Trim();
        }

        if (!string.IsNullOrWhiteSpace(status.SavedName))
        {
            return status.SavedName.Trim();
        }

        return ExpectedEspBluetoothName;
    }

    /// <summary>
    /// Uses the same order as the name lookup but has no default, so null means no source had an
    /// address. FormatEspBluetoothDevice then shows "sem endereço".
    /// </summary>
    private static string? ResolveEspBluetoothAddress(EspBluetoothStatus status, EspBluetoothDevice? fallbackDevice)
    {
        if (!string.IsNullOrWhiteSpace(status.DeviceAddress))
        {
            return status.DeviceAddress.Trim();
        }

        if (!string.IsNullOrWhiteSpace(fallbackDevice?.Address))
        {
            return fallbackDevice!.Address!.Trim();
        }

        if (!string.IsNullOrWhiteSpace(status.SavedAddress))
        {
            return status.SavedAddress.Trim();
        }

        return null;
    }

    /// <summary>
    /// Replaces blank parts and trims the rest. For example, (null, " AA:BB ") gives the expected
    /// model name followed by " [AA:BB]".
    /// </summary>
    private string FormatEspBluetoothDevice(string? name, string? address)
    {
        var safeName = string.IsNullOrWhiteSpace(name) ? ExpectedEspBluetoothName : name.Trim();
        var safeAddress = string.IsNullOrWhiteSpace(address) ? "sem endereço" : address.Trim();
        return $"{safeName} [{safeAddress}]";
    }

    /// <summary>
    /// One popup shared by the save, light test and driver installer paths. Each caller sets
    /// Message and then calls Open.
    /// </summary>
    public PopupDialogViewModel ErrorDialog { get; } = new()
    {
        Title = "Erro",
        Icon = PackIconLucideKind.TriangleAlert,
        Buttons = PopupDialogButtons.Ok
    };

    public bool IsLoading
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string LoadingMessage
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = "Carregando configurações...";

    public int SelectedSettingsTabIndex
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string SelectedMachineName
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = "Máquina";

    public string SettingsFilePath
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    public string CorrectionFilePath
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    /// <summary>
    /// Computed, so it gets no change notification on its own; each method that sets
    /// SettingsFilePath to a found path raises this name itself.
    /// </summary>
    public string SettingsFilePathDisplay => NormalizePathForDisplay(SettingsFilePath);

    /// <summary>
    /// Also computed from its path and raised by hand wherever CorrectionFilePath is set to a
    /// chosen or resolved file.
    /// </summary>
    public string CorrectionFilePathDisplay => NormalizePathForDisplay(CorrectionFilePath);

    /// <summary>
    /// Filled by RefreshFileOrigins from the origin records in GalvoFileOriginStore for the current
    /// model.
    /// </summary>
    public string CorrectionFileOriginText
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    public string SettingsFileOriginText
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    /// <summary>
    /// Set only by RefreshCorCalibrationPanel: true when a calibration could be read from the
    /// current correction file.
    /// </summary>
    public bool HasCorCalibration
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string CorCalibrationHeader
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    /// <summary>
    /// True when any calibration row differs from the current on-screen geometry.
    /// </summary>
    public bool HasCorCalibrationDifferences
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// True when any row reports a critical difference between the file's geometry and the current
    /// one.
    /// </summary>
    public bool IsCorrectionScaleMismatch
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public ObservableCollection<CorCalibrationRow> CorCalibrationRows { get; } = new();

    public ReactiveCommand<Unit, Unit> ApplyAllCorCalibrationCommand { get; }

    public bool UseContour
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public bool ConvertToGalvoArea
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public bool InvertXY
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public bool FlipX
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public bool FlipY
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// The numeric fields are nullable so an empty input box can be held.
    /// BuildMachineParametersFromUi sends nulls as they are, while the geometry used for comparison
    /// and calibration treats null offsets as 0 and null or non-positive correction factors as 1.
    /// </summary>
    public float? AreaSizeMm
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public float? CorrectionX
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public float? CorrectionY
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Saved as ConveyorStartPin; ComandPin below is saved as ConveyorStopPin.
    /// </summary>
    public int? ExecutePin
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public int? ComandPin
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Starts at 0 so the applied light offsets have a value before the first load.
    /// </summary>
    public float? MarkOffsetX
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = 0f;

    public float? MarkOffsetY
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = 0f;

    public float? LightOffsetX
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = 0f;

    public float? LightOffsetY
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = 0f;

    public bool IsLightOffsetTestRunning
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// The light offset is added on top of the mark offset, and a null counts as 0. For example,
    /// MarkOffsetX 1.5 and LightOffsetX -0.25 give 1.25. The summary's "0.##" format prints 1.25 as
    /// "1.25" and 2 as "2". These three values are refreshed by a pipeline in SetupAutoSave.
    /// </summary>
    public float AppliedLightOffsetX => MarkOffsetX.GetValueOrDefault() + LightOffsetX.GetValueOrDefault();
    public float AppliedLightOffsetY => MarkOffsetY.GetValueOrDefault() + LightOffsetY.GetValueOrDefault();
    public string AppliedLightOffsetsSummary => $"Offsets aplicados x: {AppliedLightOffsetX:0.##} mm y: {AppliedLightOffsetY:0.##} mm";

    /// <summary>
    /// Only "Limites", compared ignoring case, saves DrawBbox as true; "Desenho", null or anything
    /// else saves false.
    /// </summary>
    public List<string> LightModeList
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = ["Desenho", "Limites"];

    public string? SelectedLightMode
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = "Limites";

    public float? Power
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public float? MarkSpeed
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public float? LightSpeed
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public float? DelayLaserOn
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public float? DelayLaserOff
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public float? DelayPolygon
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public float? DelayEnd
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public float? Frequency
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public bool UseHatching
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Offers two choices; ApplyMachineParameters maps any loaded type other than Sector to Linear,
    /// so the selection always matches an entry here.
    /// </summary>
    public List<HatchingTypeEnum> HatchingTypeList
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } =
    [
        HatchingTypeEnum.Linear,
        HatchingTypeEnum.Sector
    ];

    public HatchingTypeEnum SelectedHatchingType
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = HatchingTypeEnum.Linear;

    public float? LineSpacing
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public float? ArcTolerance
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Refilled by ScanEspBluetoothAsync with the filtered, sorted devices; Reset empties it.
    /// </summary>
    public ObservableCollection<EspBluetoothDevice> EspBluetoothDevices { get; } = new();

    public EspBluetoothDevice? SelectedEspBluetoothDevice
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public bool IsEspBluetoothScanning
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Shared guard for BLE scan, connect, disconnect and firmware update; each of these checks it
    /// and sets it.
    /// </summary>
    public bool IsEspBluetoothBusy
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public bool IsEspBluetoothConnected
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string EspBluetoothStatusText
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = "Configure o BLE do ESP";

    /// <summary>
    /// The only lens numbers accepted: ApplyZMachineStatus ignores a reported lens outside this
    /// list and keeps the current selection.
    /// </summary>
    public List<int> ZLensOptions { get; } = [1, 2];

    public string ZMachineBluetoothName
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    public int SelectedZLens
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = 1;

    public bool IsZMotorLocked
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public bool IsZAutoHomingEnabled
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Guard for the Z settings and name operations; RefreshZMachineStatusCoreAsync sets it only
    /// when asked to show busy.
    /// </summary>
    public bool IsZMachineBusy
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string ZMachineStatusText
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = "Aguardando status da máquina";

    public TerminalLog Terminal { get; }
    /// <summary>
    /// Used as the scan filter prefix and as the default display name. It depends only on whether
    /// the model is DueUltra; every other model gets the other name. It is raised by hand when the
    /// model changes.
    /// </summary>
    public string ExpectedEspBluetoothName => _currentMachineModel == MachineModel.DueUltra ? "Due Ultra" : "Due Pulsa";

    /// <summary>
    /// Whether the connected machine has an ESP/BLE module.
    /// Gates ESP-backed items and the BLE calls in the settings UI.
    /// </summary>
    public bool HasEsp => GalvoMachineCapabilities.HasEsp(_currentMachineModel);

    /// <summary>
    /// For ESP models, pushes the saved BLE settings and reads the Z status without setting busy.
    /// For other models, writes a notice into both status texts and, when an API is present, sends
    /// AutoConnect false with the saved address and name kept unchanged.
    /// </summary>
    private async Task ApplyEspForCurrentModelAsync()
    {
        if (HasEsp)
        {
            await ApplyEspBluetoothSettingsAsync();
            await RefreshZMachineStatusCoreAsync(showBusy: false);
            return;
        }

        EspBluetoothStatusText = "Esta máquina não tem ESP";
        ZMachineStatusText = "Esta máquina não tem ESP";

        var api = GetGalvoApi();
        if (api is null)
        {
            return;
        }

        try
        {
            var connectionSettings = UserSettings.ConnectionSettings;
            await api.SetEspBluetoothSettingsAsync(new EspBluetoothOptions
            {
                AutoConnect = false,
                Address = connectionSettings.EspBluetoothAddress,
                Name = connectionSettings.EspBluetoothName
            });
        }
        catch
        {
            // Controlador ainda não atualizado: nada a fazer.
        }
    }

    /// <summary>
    /// Computed from user settings and shows "Nenhum BLE salvo" when both the address and the name
    /// are blank. SaveEspBluetoothDevice raises it after a change.
    /// </summary>
    public string EspBluetoothLastDeviceText
    {
        get
        {
            var settings = UserSettings.ConnectionSettings;
            if (!string.IsNullOrWhiteSpace(settings.EspBluetoothAddress) ||
                !string.IsNullOrWhiteSpace(settings.EspBluetoothName))
            {
                return FormatEspBluetoothDevice(settings.EspBluetoothName, settings.EspBluetoothAddress);
            }

            return "Nenhum BLE salvo";
        }
    }

    /// <summary>
    /// Stored directly in user settings rather than in a field. The setter ignores an unchanged
    /// value; otherwise it persists, notifies, and pushes the settings to the controller without
    /// awaiting, so failures appear only in the BLE status text.
    /// </summary>
    public bool IsEspBluetoothAutoConnect
    {
        get => UserSettings.ConnectionSettings.EspBluetoothAutoConnect;
        set
        {
            if (UserSettings.ConnectionSettings.EspBluetoothAutoConnect == value)
            {
                return;
            }

            UserSettings.ConnectionSettings.EspBluetoothAutoConnect = value;
            PersistUserSettings();
            this.RaisePropertyChanged();
            _ = ApplyEspBluetoothSettingsAsync();
        }
    }

    /// <summary>
    /// Carries short messages for the user from this view model; messages requested by Terminal are
    /// forwarded here as well.
    /// </summary>
    public event Action<string>? ToastRequested;

    public FieldCalibrationViewModel FieldCalibration { get; }

    /// <summary>
    /// Read from the _canAccessTests helper, which follows the account flag created in the
    /// constructor.
    /// </summary>
    public bool CanAccessTests => _canAccessTests.Value;

    public MachineTestSuiteViewModel TestSuite { get; }

    public ReactiveCommand<Unit, Unit> BackToMachineListCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveSettingsCommand { get; }
    public ReactiveCommand<Unit, Unit> SelectSettingsFileCommand { get; }
    public ReactiveCommand<Unit, Unit> SelectCorrectionFileCommand { get; }
    public ReactiveCommand<Unit, Unit> RestoreDefaultSettingsCommand { get; }
    public ReactiveCommand<Unit, Unit> StartLightOffsetTestCommand { get; }
    public ReactiveCommand<Unit, Unit> StopLightOffsetTestCommand { get; }
    public ReactiveCommand<Unit, Unit> ScanEspBluetoothCommand { get; }
    public ReactiveCommand<Unit, Unit> ConnectSelectedEspBluetoothCommand { get; }
    public ReactiveCommand<Unit, Unit> DisconnectEspBluetoothCommand { get; }
    public ReactiveCommand<Unit, Unit> RefreshZMachineStatusCommand { get; }
    public ReactiveCommand<Unit, Unit> ApplyZBluetoothNameCommand { get; }
    public ReactiveCommand<Unit, Unit> ApplyZMachineSettingsCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenDriverInstallerCommand { get; }

    /// <summary>
    /// WhenAnyValue emits the current value when subscribed, so the pipelines built here and in
    /// SetupAutoSave fire once during construction. _isAutoSaveEnabled is still false then, so
    /// those first emissions save nothing.
    /// </summary>
    public MachineSettingsViewModel(ISession session, IFileDialogService fileDialogService, AccountViewModel account, Action backToMachineList)
    {
        _session = session;
        _fileDialogService = fileDialogService;
        _account = account;
        _backToMachineList = backToMachineList;

        // Tests are available only while the account is flagged IsPrideRioUser.
        _canAccessTests = account.WhenAnyValue(a => a.IsPrideRioUser)
            .ToProperty(this, nameof(CanAccessTests));

        // The suite asks GetTestBlockingReason before running and GetTestReportHeaderLines for its
        // report. It reads the machine name through a lambda, so the value current at report time
        // is used.
        TestSuite = new MachineTestSuiteViewModel(new MachineTestSuiteOptions
        {
            GetBlockingReason = GetTestBlockingReason,
            SafetyMessage = "Este e os próximos testes vão acender o Light (laser guia) e/ou mover o eixo Z. " +
                            "Certifique-se de que a área de trabalho e o curso do eixo Z estão livres e de que você está usando proteção adequada. Deseja continuar?",
            MovementSectionNote = "Esses testes movem fisicamente o eixo Z.",
            GetReportHeaderLines = GetTestReportHeaderLines,
            GetMachineName = () => SelectedMachineName,
            SaveReportAsync = MachineTestSuiteOptions.SaveWithFileDialog(fileDialogService),
            AppVersion = AppInfo.Version
        });

        // Save paths come from the file dialog; the machine name is read on demand through the
        // provider.
        Terminal = new TerminalLog(
            TerminalLog.PickSavePathWith(fileDialogService),
            machineNameProvider: () => SelectedMachineName);
        Terminal.MessageRequested += message => ToastRequested?.Invoke(message);
        // Given non-null starting values here because these two properties have no initializers.
        EspFirmwareFilePath = string.Empty;
        EspFirmwareUpdateStatusText = "Selecione um firmware (.bin)";

        BackToMachineListCommand = ReactiveCommand.CreateFromTask(BackToMachineListAsync);
        SaveSettingsCommand = ReactiveCommand.CreateFromTask(SaveSettingsAsync);
        SelectSettingsFileCommand = ReactiveCommand.CreateFromTask(SelectSettingsFileAsync);
        SelectCorrectionFileCommand = ReactiveCommand.CreateFromTask(SelectCorrectionFileAsync);
        RestoreDefaultSettingsCommand = ReactiveCommand.CreateFromTask(RestoreDefaultSettingsAsync);
        StartLightOffsetTestCommand = ReactiveCommand.CreateFromTask(StartLightOffsetTestAsync);
        StopLightOffsetTestCommand = ReactiveCommand.CreateFromTask(StopLightOffsetTestAsync);
        ScanEspBluetoothCommand = ReactiveCommand.CreateFromTask(ScanEspBluetoothAsync);
        ConnectSelectedEspBluetoothCommand = ReactiveCommand.CreateFromTask(ConnectSelectedEspBluetoothAsync);
        DisconnectEspBluetoothCommand = ReactiveCommand.CreateFromTask(DisconnectEspBluetoothAsync);
        RefreshZMachineStatusCommand = ReactiveCommand.CreateFromTask(RefreshZMachineStatusAsync);
        ApplyZBluetoothNameCommand = ReactiveCommand.CreateFromTask(ApplyZBluetoothNameAsync);
        ApplyZMachineSettingsCommand = ReactiveCommand.CreateFromTask(ApplyZMachineSettingsAsync);
        OpenDriverInstallerCommand = ReactiveCommand.CreateFromTask(OpenDriverInstallerAsync);
        SelectEspFirmwareFileCommand = ReactiveCommand.CreateFromTask(SelectEspFirmwareFileAsync);
        UpdateEspFirmwareCommand = ReactiveCommand.CreateFromTask(UpdateEspFirmwareAsync);

        // Calibration reads the unsaved on-screen state through BuildFieldCalibrationContext and
        // hands a new .cor back through ApplyCalibratedCorrectionFileAsync. Its session files live
        // under the app data Galvo/Calibration folder.
        FieldCalibration = new FieldCalibrationViewModel(
            files: new FileDialogPathPicker(fileDialogService),
            context: BuildFieldCalibrationContext,
            applyCorrectionFile: ApplyCalibratedCorrectionFileAsync,
            sessionDirectory: Path.Combine(CaminhosDiretorios.BaseAppData, "Galvo", "Calibration"));

        ApplyAllCorCalibrationCommand = ReactiveCommand.CreateFromTask(ApplyAllCorCalibrationAsync);

        // Any change to the file paths, the axis swap and flips, the mark offsets or the
        // correction factors recomputes the origin texts and the calibration rows. The light
        // offsets are not part of the geometry, so they are not watched here.
        this.WhenAnyValue(x => x.CorrectionFilePath, x => x.SettingsFilePath)
            .Select(_ => Unit.Default)
            .Merge(this.WhenAnyValue(x => x.InvertXY, x => x.FlipX, x => x.FlipY)
                .Select(_ => Unit.Default))
            .Merge(this.WhenAnyValue(x => x.MarkOffsetX, x => x.MarkOffsetY, x => x.CorrectionX, x => x.CorrectionY)
                .Select(_ => Unit.Default))
            .Subscribe(_ => RefreshFileOrigins());

        SetupAutoSave();
    }

    /// <summary>
    /// A new store is built on each access, keyed by the cache folder and the current model's cache
    /// key, so it follows _currentMachineModel.
    /// </summary>
    private GalvoFileOriginStore FileOrigins =>
        new(GetGalvoCacheDirectoryPath(), GalvoMachineFileResolver.CacheKey(_currentMachineModel));

    /// <summary>
    /// Sets the origin texts for both files, then reads calibration info from the current
    /// correction file, passing the recorded source path, and rebuilds the comparison panel from
    /// it.
    /// </summary>
    private void RefreshFileOrigins()
    {
        try
        {
            var store = FileOrigins;
            CorrectionFileOriginText = store.Describe(GalvoFileKind.Correction, CorrectionFilePath,
                GetLocalCorrectionCachePath());
            SettingsFileOriginText = store.Describe(GalvoFileKind.Settings, SettingsFilePath,
                GetLocalSettingsCachePath());
            // A blank correction path skips the read, so the panel below is cleared.
            var correctionPath = string.IsNullOrWhiteSpace(CorrectionFilePath) ? null : CorrectionFilePath;
            var calibration = correctionPath is null
                ? null
                : CalibratedCorInfo.TryRead(correctionPath, store.Get(GalvoFileKind.Correction)?.SourcePath);
            RefreshCorCalibrationPanel(calibration);
        }
        catch (Exception)
        {
            // Origem é informativa: ignora falhas de leitura do cache.
        }
    }

    /// <summary>
    /// Geometria calculada pelos parâmetros atuais das telas (valores ainda não salvos).
    /// </summary>
    private MachineGeometry CurrentGeometry => new(
        InvertXy: InvertXY,
        FlipX: FlipX,
        FlipY: FlipY,
        MarkOffsetXMm: MarkOffsetX ?? 0,
        MarkOffsetYMm: MarkOffsetY ?? 0,
        CorrectionX: CorrectionX is > 0f ? CorrectionX.Value : 1f,
        CorrectionY: CorrectionY is > 0f ? CorrectionY.Value : 1f);

    /// <summary>
    /// Rebuilds every row, comparing the geometry stored in the .cor with CurrentGeometry. Each
    /// row's action is bound to its own setting, so clicking a row copies only that value into the
    /// fields.
    /// </summary>
    private void RefreshCorCalibrationPanel(CalibratedCorInfo? calibration)
    {
        _corCalibration = calibration;
        CorCalibrationRows.Clear();
        HasCorCalibration = calibration is not null;
        if (calibration is null)
        {
            CorCalibrationHeader = string.Empty;
            HasCorCalibrationDifferences = false;
            IsCorrectionScaleMismatch = false;
            return;
        }

        CorCalibrationHeader = CorCalibrationPanel.Header(calibration);
        foreach (var row in CorCalibrationPanel.Build(calibration.Geometry, CurrentGeometry))
        {
            var setting = row.Setting;
            CorCalibrationRows.Add(new CorCalibrationRow(
                row.Setting,
                row.Label,
                row.Calibrated,
                row.Current,
                row.IsDifferent,
                row.IsCritical,
                () => ApplyCorCalibration(setting)));
        }

        // Computed after all rows are added, so both flags describe the finished list.
        HasCorCalibrationDifferences = CorCalibrationRows.Any(r => r.IsDifferent);
        IsCorrectionScaleMismatch = CorCalibrationRows.Any(r => r.IsCriticalDifference);
    }

    /// <summary>
    /// Carrega o valor do arquivo na tela; só é gravado via auto-save.
    /// </summary>
    private void ApplyCorCalibration(CorCalibrationSetting setting)
    {
        // Does nothing when no calibration has been read. The values go through the property
        // setters, so the auto-save pipelines and the origin refresh react as they would to user
        // input.
        var geometry = _corCalibration?.Geometry;
        if (geometry is null) return;
        switch (setting)
        {
            case CorCalibrationSetting.InvertXy: InvertXY = geometry.InvertXy; break;
            case CorCalibrationSetting.FlipX: FlipX = geometry.FlipX; break;
            case CorCalibrationSetting.FlipY: FlipY = geometry.FlipY; break;
            case CorCalibrationSetting.MarkOffsetX: MarkOffsetX = (float)geometry.MarkOffsetXMm; break;
            case CorCalibrationSetting.MarkOffsetY: MarkOffsetY = (float)geometry.MarkOffsetYMm; break;
            case CorCalibrationSetting.CorrectionX: CorrectionX = (float)geometry.CorrectionX; break;
            case CorCalibrationSetting.CorrectionY: CorrectionY = (float)geometry.CorrectionY; break;
        }
    }

    /// <summary>
    /// Copies every setting and then saves at once instead of waiting for the throttle.
    /// SaveNowAsync skips the save while CanAutoSave is false, and the toast is shown only when no
    /// error was raised.
    /// </summary>
    private async Task ApplyAllCorCalibrationAsync()
    {
        foreach (var setting in Enum.GetValues<CorCalibrationSetting>())
        {
            ApplyCorCalibration(setting);
        }
        if (!await SaveNowOrShowErrorAsync())
            return;
        ToastRequested?.Invoke("Configuração do cálculo do .cor aplicada.");
    }

    /// <summary>
    /// True when the path matches, by SamePath, the bundled correction or settings file of the
    /// current model. Recorded origins use this to mark a file as bundled.
    /// </summary>
    private bool IsBundledFile(string path) =>
        GalvoFileOriginStore.SamePath(path,
            GalvoMachineFileResolver.Resolve(_currentMachineModel).CorrectionPath) ||
        GalvoFileOriginStore.SamePath(path,
            GalvoMachineFileResolver.Resolve(_currentMachineModel).SettingsPath);

    /// <summary>
    /// Monta o contexto da página de calibração a partir do estado atual da tela (campos ainda não salvos).
    /// </summary>
    private FieldCalibrationContext BuildFieldCalibrationContext()
    {
        // Picks the first existing file among the current field, the local cache copy and the
        // bundled file; the result is null when none of them exists on disk.
        var correctionPath = ResolveCorrectionPathForCalibration(
            CorrectionFilePath, GetLocalCorrectionCachePath(), GalvoMachineFileResolver.Resolve(_currentMachineModel).CorrectionPath);

        // IsCorrectionConfirmed checks the field's own file and a live connection, not the
        // fallback path chosen above. Null or non-positive correction factors are passed as 1.
        return new FieldCalibrationContext(
            CurrentCorrectionPath: correctionPath,
            MachineLabel: GalvoMachineFileResolver.CacheKey(_currentMachineModel),
            AreaSizeMm: AreaSizeMm ?? 0,
            InvertXy: InvertXY,
            FlipX: FlipX,
            FlipY: FlipY,
            MarkOffsetXMm: MarkOffsetX ?? 0,
            MarkOffsetYMm: MarkOffsetY ?? 0,
            CorrectionX: CorrectionX is > 0 ? CorrectionX.Value : 1f,
            CorrectionY: CorrectionY is > 0 ? CorrectionY.Value : 1f,
            IsCorrectionConfirmed: IsGalvoConnected() && File.Exists(CorrectionFilePath))
        {
            CurrentCorrectionSourcePath = TryGetCorrectionSourcePath()
        };
    }

    /// <summary>
    /// Failures reading the origin store give null, so building the calibration context never fails
    /// because of them.
    /// </summary>
    private string? TryGetCorrectionSourcePath()
    {
        try
        {
            return FileOrigins.Get(GalvoFileKind.Correction)?.SourcePath;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// All three must hold: an API exists, the controller is a GalvoController, and its current
    /// status counts as connected.
    /// </summary>
    private bool IsGalvoConnected() =>
        GetGalvoApi() is not null && _session.Controller is GalvoController galvo &&
        GalvoMachineStates.IsConnected(galvo.States.CurrentStatus);

    /// <summary>
    /// Returns the first candidate that is non-blank and exists on disk. For example, an empty
    /// current path with an existing cache file gives the cache path; if nothing exists the result
    /// is null.
    /// </summary>
    public static string? ResolveCorrectionPathForCalibration(string? current, string localCachePath, string bundledPath)
    {
        foreach (var candidate in new[] { current, localCachePath, bundledPath })
        {
            if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Ponte entre a página de calibração e a tela de configurações: atualiza o campo já salvo e mostra o arquivo na tela.
    /// </summary>
    private async Task ApplyCalibratedCorrectionFileAsync(string path)
    {
        // False means there was no API or the controller refused the file. Throwing turns that
        // into a failure the calibration page can report, instead of a plain false.
        var loaded = await ApplyCorrectionFilePathAsync(path);
        if (!loaded)
        {
            // O arquivo foi salvo, mas não pôde ser carregado na máquina: não finge que a área inteira mudou.
            throw new InvalidOperationException(
                "O arquivo foi salvo, mas não foi possível carregá-lo na máquina. " +
                "Conecte a galvo e carregue-o em Configurações gerais > Arquivo de Correção.");
        }

        ToastRequested?.Invoke("Novo arquivo de correção carregado na máquina.");
    }

    /// <summary>
    /// Sets both flags before any field changes, and sets the model before files are resolved
    /// because every path derives from it. It then loads files (with cache and bundle fallbacks),
    /// then parameters (cache, template, then API), then the ESP state. A null machine returns
    /// before anything changes. The finally block turns saving on even after an exception.
    /// </summary>
    public async Task InitializeAsync(DiscoveredMachine machine)
    {
        if (machine is null)
        {
            return;
        }

        IsLoading = true;
        LoadingMessage = "Sincronizando configurações da máquina...";
        _isAutoSaveEnabled = false;
        _isApplyingMachineParameters = true;
        _currentMachineModel = machine.Model;
        SelectedMachineName = machine.Name ?? "Máquina";
        SelectedSettingsTabIndex = 0;
        this.RaisePropertyChanged(nameof(ExpectedEspBluetoothName));
        this.RaisePropertyChanged(nameof(HasEsp));
        // Re-attaches the terminal handlers to whatever API the session holds now, dropping the
        // ones attached for the previous machine.
        AttachTerminalLogging();
        BuildTestCatalog();

        try
        {
            await ApplyMachineFilesWithFallbackAsync();
            await LoadMachineParametersWithLocalCacheAsync();
            await ApplyEspForCurrentModelAsync();
        }
        finally
        {
            _isApplyingMachineParameters = false;
            _isAutoSaveEnabled = true;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Same sequence as InitializeAsync, but it reads the paths and parameters straight from the
    /// API without pushing files or writing the parameters cache. ApplyEspForCurrentModelAsync
    /// still sends BLE settings.
    /// </summary>
    public async Task RefreshViewOnlyAsync(DiscoveredMachine machine)
    {
        if (machine is null)
        {
            return;
        }

        IsLoading = true;
        LoadingMessage = "Obtendo valores da API...";
        _isAutoSaveEnabled = false;
        _isApplyingMachineParameters = true;
        _currentMachineModel = machine.Model;
        SelectedMachineName = machine.Name ?? "Máquina";
        SelectedSettingsTabIndex = 0;
        this.RaisePropertyChanged(nameof(ExpectedEspBluetoothName));
        this.RaisePropertyChanged(nameof(HasEsp));
        AttachTerminalLogging();
        BuildTestCatalog();

        try
        {
            await LoadMachineFilesConfigurationAsync();
            await LoadMachineParametersFromApiAsync();
            await ApplyEspForCurrentModelAsync();
        }
        finally
        {
            _isApplyingMachineParameters = false;
            _isAutoSaveEnabled = true;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Switches to the terminal tab and attaches logging without loading any settings.
    /// </summary>
    public void OpenTerminalOnly()
    {
        SelectedSettingsTabIndex = TerminalSettingsTabIndex;
        AttachTerminalLogging();
    }

    public void OpenDriverInstallOnly()
    {
        SelectedSettingsTabIndex = DriverSettingsTabIndex;
    }

    /// <summary>
    /// Disposes the previous handlers and clears the log first. Without an API the info line is
    /// blanked and nothing is attached. Each line is posted to the UI thread, so Terminal is only
    /// changed there.
    /// </summary>
    private void AttachTerminalLogging()
    {
        _machineSubscriptions?.Dispose();
        _machineSubscriptions = new CompositeDisposable();

        Terminal.Clear();
        var api = GetGalvoApi();
        if (api is null)
        {
            Terminal.InfoText = string.Empty;
            return;
        }

        // Shows the port only when it is positive.
        Terminal.InfoText = api.ApiPort > 0 ? $"Porta: {api.ApiPort}" : string.Empty;

        void OnRequestSent(string line) =>
            Dispatcher.UIThread.Post(() => Terminal.Add($"> {line}"));

        void OnResponseReceived(string line) =>
            Dispatcher.UIThread.Post(() => Terminal.Add($"< {line}"));

        api.OnRequestSent += OnRequestSent;
        api.OnResponseReceived += OnResponseReceived;

        // Registers the unsubscribe actions so the next Dispose of _machineSubscriptions detaches
        // both handlers.
        Disposable.Create(() => api.OnRequestSent -= OnRequestSent).DisposeWith(_machineSubscriptions);
        Disposable.Create(() => api.OnResponseReceived -= OnResponseReceived).DisposeWith(_machineSubscriptions);
    }

    /// <summary>
    /// The light test is stopped without awaiting. Saving is turned off first, so the resets below
    /// cannot reach the controller. File paths and parameter fields are left as they are and are
    /// overwritten by the next load.
    /// </summary>
    public void Reset()
    {
        if (IsLightOffsetTestRunning)
        {
            _ = StopLightOffsetTestAsync();
        }

        TestSuite.Clear();
        _machineSubscriptions?.Dispose();
        _machineSubscriptions = null;
        Terminal.Clear();
        Terminal.InfoText = string.Empty;
        _isAutoSaveEnabled = false;
        SelectedSettingsTabIndex = 0;
        SelectedMachineName = "Máquina";
        _currentMachineModel = MachineModel.DuePulsa;
        EspBluetoothDevices.Clear();
        SelectedEspBluetoothDevice = null;
        IsEspBluetoothConnected = false;
        EspBluetoothStatusText = "Configure o BLE do ESP";
        ZMachineBluetoothName = string.Empty;
        SelectedZLens = 1;
        IsZMotorLocked = false;
        IsZAutoHomingEnabled = false;
        ZMachineStatusText = "Aguardando status da máquina";
        IsEspFirmwareUpdateRunning = false;
        EspFirmwareUpdateProgress = 0;
        EspFirmwareUpdateStatusText = "Selecione um firmware .bin";
    }

    /// <summary>
    /// Four pipelines. The throttled one collapses bursts: entering 1, 1.5 and 1.52 within a second
    /// gives one save a second after the last change. CanAutoSave is checked again after the
    /// throttle, so a load that starts during that second drops the pending save.
    /// </summary>
    private void SetupAutoSave()
    {
        _textAutoSaveSubject
            .Throttle(TimeSpan.FromSeconds(1))
            .Where(_ => CanAutoSave())
            .Subscribe(_ => SaveParametersAsync());

        // Only raises the derived light offset properties; no saving happens here.
        Observable.Merge(
                this.WhenAnyValue(x => x.MarkOffsetX).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.MarkOffsetY).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.LightOffsetX).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.LightOffsetY).Select(_ => Unit.Default))
            .Skip(1)
            .Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(AppliedLightOffsetX));
                this.RaisePropertyChanged(nameof(AppliedLightOffsetY));
                this.RaisePropertyChanged(nameof(AppliedLightOffsetsSummary));
            });

        // Skip(1) drops only the first of the merged initial emissions; the rest reach
        // CanAutoSave, which is false during construction. Every passing change is forwarded to
        // the throttle subject rather than saved directly.
        Observable.Merge(
                this.WhenAnyValue(x => x.AreaSizeMm).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.CorrectionX).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.CorrectionY).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.ExecutePin).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.ComandPin).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.MarkOffsetX).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.MarkOffsetY).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.LightOffsetX).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.LightOffsetY).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.Power).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.MarkSpeed).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.LightSpeed).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.DelayLaserOn).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.DelayLaserOff).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.DelayPolygon).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.DelayEnd).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.Frequency).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.SelectedHatchingType).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.LineSpacing).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.ArcTolerance).Select(_ => Unit.Default))
            .Skip(1)
            .Where(_ => CanAutoSave())
            .Subscribe(_ => _textAutoSaveSubject.OnNext(Unit.Default));

        // Caixas de seleção e modos de desenho/hachura gravam sempre que marcados ou trocados (mesma filosofia dos ComboBoxes).
        Observable.Merge(
                this.WhenAnyValue(x => x.UseContour).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.ConvertToGalvoArea).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.InvertXY).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.FlipX).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.FlipY).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.SelectedLightMode).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.UseHatching).Select(_ => Unit.Default))
            .Skip(1)
            .Where(_ => CanAutoSave())
            .Subscribe(_ => SaveParametersAsync());
    }

    /// <summary>
    /// Both conditions are needed: saving must have been turned on by a finished load, and no load
    /// may be writing fields right now.
    /// </summary>
    private bool CanAutoSave() => _isAutoSaveEnabled && !_isApplyingMachineParameters;

    /// <summary>
    /// Changes display text only; the stored path stays as it is. For example, ` "C:\\Galvo/x.cor"
    /// ` with a doubled backslash loses the spaces and quotes, the doubled backslash collapses, and
    /// the slash turns around, giving C:\Galvo\x.cor.
    /// </summary>
    private static string NormalizePathForDisplay(string? rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return string.Empty;
        }

        var normalized = rawPath.Trim().Trim('"');
        normalized = normalized.Replace("\\\\", "\\");
        normalized = normalized.Replace('/', '\\');
        return normalized;
    }

    /// <summary>
    /// Shows the success toast only when SaveNowOrShowErrorAsync reports no error; failures are
    /// shown in the error dialog.
    /// </summary>
    private async Task SaveSettingsAsync()
    {
        if (!await SaveNowOrShowErrorAsync())
            return;

        ToastRequested?.Invoke("Configurações salvas com sucesso.");
    }

    /// <summary>
    /// Saves, shows a toast for either outcome, and then resets and navigates back even when the
    /// save failed.
    /// </summary>
    private async Task BackToMachineListAsync()
    {
        try
        {
            await SaveNowAsync();
            ToastRequested?.Invoke("Configurações salvas com sucesso.");
        }
        catch (Exception ex)
        {
            ToastRequested?.Invoke($"Não foi possível salvar as configurações: {ex.Message}");
        }

        Reset();
        _backToMachineList();
    }

    /// <summary>
    /// False after a failed save, which the error dialog then reports.
    /// </summary>
    private async Task<bool> SaveNowOrShowErrorAsync()
    {
        try
        {
            await SaveNowAsync();
            return true;
        }
        catch (Exception ex)
        {
            ErrorDialog.Message = $"Não foi possível salvar as configurações:\n{ex.Message}";
            ErrorDialog.Open();
            return false;
        }
    }

    /// <summary>
    /// Returns a completed task without saving while a load is running or before the first load
    /// finishes, so no half-loaded fields are pushed.
    /// </summary>
    private Task SaveNowAsync()
    {
        if (!CanAutoSave())
        {
            return Task.CompletedTask;
        }

        return SaveParametersAsync();
    }

    /// <summary>
    /// Após o reboot do software (re-enumeração USB/serial), reaplica na controladora,
    /// desde já na conexão, a correção escolhida nas configurações — que do contrário
    /// só chegaria à API quando a tela de configurações fosse aberta.
    /// </summary>
    public async Task ReapplyToApiAfterRestartAsync(MachineModel connectedModel)
    {
        // Computed before the model is overwritten: it is true only when the screen is loaded and
        // already shows this model.
        var screenShowsThisMachine = _isAutoSaveEnabled && _currentMachineModel == connectedModel;

        // The previous flag is restored afterwards instead of being set to false, so a load
        // already in progress keeps its suppression.
        var wasApplying = _isApplyingMachineParameters;
        _isApplyingMachineParameters = true;
        _currentMachineModel = connectedModel;
        try
        {
            await ApplyMachineFilesWithFallbackAsync();

            var api = GetGalvoApi();
            if (api is null)
            {
                return;
            }

            // Tela aberta desta máquina: grava o estado ATUAL da tela, sem depender do
            // auto-save — se o reboot interrompesse uma escrita no meio, a máquina ficaria
            // desatualizada e o pull da próxima sincronização revertia o que o usuário viu.
            if (screenShowsThisMachine)
            {
                var parameters = BuildMachineParametersFromUi();
                await api.SetParametersAsync(parameters);
                await SaveMachineParametersToLocalCacheAsync(parameters);
            }
            // Se o cache de parâmetros desta máquina está vazio, aplica o conhecido de fábrica.
            else if (!await TryApplyMachineParametersFromLocalCacheAsync(api))
            {
                await TryApplyMachineParametersFromTemplateAsync(api);
            }

            await ApplyEspForCurrentModelAsync();
        }
        finally
        {
            _isApplyingMachineParameters = wasApplying;
        }
    }

    /// <summary>
    /// Null when there is no controller or its API is not a GalvoApi; every machine call in this
    /// class checks for that.
    /// </summary>
    private GalvoApi? GetGalvoApi() => _session.Controller?.Api as GalvoApi;

    /// <summary>
    /// Requires a connected galvo. Saves the current parameters first so the light uses the newest
    /// offsets, stops any running job, writes the G-code file, points the controller at it and
    /// starts the light. The running flag stays set after success until the test is stopped, and
    /// while it is set the test suite is blocked.
    /// </summary>
    private async Task StartLightOffsetTestAsync()
    {
        if (GetGalvoApi() is not { } api || _session.Controller is not GalvoController galvo ||
            !GalvoMachineStates.IsConnected(galvo.States.CurrentStatus))
        {
            ErrorDialog.Message = "Conecte a galvo para testar o offset do Light.";
            ErrorDialog.Open();
            return;
        }

        IsLightOffsetTestRunning = true;
        try
        {
            await SaveParametersAsync();
            await api.StopExecutionAsync();

            var gcodePath = GetLightOffsetTestGCodePath();
            await File.WriteAllTextAsync(gcodePath, LightOffsetTestGCode);
            await api.SetGCodePathAsync(gcodePath);
            await api.ExecuteLightAsync();
            ToastRequested?.Invoke("Light de teste 10 x 10 mm iniciado.");
        }
        catch (Exception ex)
        {
            // Cleared only on failure; after a successful start, StopLightOffsetTestAsync or Reset
            // clears it.
            IsLightOffsetTestRunning = false;
            ErrorDialog.Message = $"Não foi possível iniciar o Light de teste:\n{ex.Message}";
            ErrorDialog.Open();
        }
    }

    /// <summary>
    /// Clears the flag in finally whether or not an API exists and whether or not stopping fails.
    /// </summary>
    private async Task StopLightOffsetTestAsync()
    {
        try
        {
            if (GetGalvoApi() is { } api)
            {
                await api.StopExecutionAsync();
            }
        }
        catch (Exception ex)
        {
            ErrorDialog.Message = $"Não foi possível parar o Light de teste:\n{ex.Message}";
            ErrorDialog.Open();
        }
        finally
        {
            IsLightOffsetTestRunning = false;
        }
    }

    /// <summary>
    /// Rebuilt on each load because HasEsp depends on the model. The API is fetched through a
    /// lambda, so tests use the controller that is current when they run.
    /// </summary>
    private void BuildTestCatalog()
    {
        TestSuite.SetCatalog(BuildGalvoTestCatalog(
            HasEsp,
            () => GetGalvoApi(),
            GetLightTestGCodePath));
    }

    /// <summary>
    /// Catálogo de testes da galvo: comunicação, sensores, atuadores e, com módulo ESP, os testes do eixo Z.
    /// </summary>
    internal static IReadOnlyList<MachineTestItem> BuildGalvoTestCatalog(
        bool hasEsp,
        Func<GalvoApi?> getApi,
        Func<string> getLightGcodePath)
    {
        // Lists the tests in the order the suite shows them. A machine without ESP gets six items:
        // three communication checks, the lid sensor, the light and the conveyor. With ESP, the
        // Z-module check and three Z actuator and motion tests bring it to ten.
        var items = new List<MachineTestItem>
        {
            new("comunicacao.status", MachineTestCategory.Comunicacao, "Status da controladora",
                "Pede o status da controladora e confere se ela está conectada.",
                () => GalvoMachineTestRunner.RunControllerStatusAsync(getApi())),

            new("comunicacao.parametros", MachineTestCategory.Comunicacao, "Parâmetros de marcação",
                "Lê os parâmetros da controladora (potência, velocidades).",
                () => GalvoMachineTestRunner.RunParametersAsync(getApi())),

            new("comunicacao.arquivos", MachineTestCategory.Comunicacao, "Arquivos de configuração e correção",
                "Confere se a controladora tem o arquivo de configurações e o de correção (.cor) carregados.",
                () => GalvoMachineTestRunner.RunMachineFilesAsync(getApi())),
        };

        // Os testes do eixo Z dependem do módulo ESP.
        if (hasEsp)
        {
            items.Add(new("comunicacao.esp", MachineTestCategory.Comunicacao, "Módulo do eixo Z (Bluetooth)",
                "Confere se o módulo do eixo Z está conectado por Bluetooth e responde ao status.",
                () => GalvoMachineTestRunner.RunEspConnectionAsync(getApi())));
        }

        items.Add(new("sensores.tampa", MachineTestCategory.Sensores, "Sensor da tampa",
            "Lê o estado da tampa informado pela máquina e pede confirmação visual.",
            () => GalvoMachineTestRunner.RunDoorSensorAsync(getApi())));

        items.Add(new("atuadores.light", MachineTestCategory.Atuadores, "Light (laser guia)",
            "Liga o Light num quadrado de 10 x 10 mm no centro do campo e pede confirmação visual.",
            () => GalvoMachineTestRunner.RunLightAsync(getApi(), getLightGcodePath()),
            firesLaser: true));

        items.Add(new("atuadores.esteira", MachineTestCategory.Atuadores, "Esteira",
            "Confere a comunicação com a esteira (acessório opcional: sem esteira, o resultado é aviso).",
            () => GalvoMachineTestRunner.RunConveyorAsync(getApi())));

        if (hasEsp)
        {
            items.Add(new("atuadores.trava-z", MachineTestCategory.Atuadores, "Trava do motor Z",
                "Trava e destrava o motor do eixo Z e confere pelo status do módulo.",
                () => GalvoMachineTestRunner.RunZMotorLockAsync(getApi())));

            items.Add(new("movimentacao.homing-z", MachineTestCategory.Movimentacao, "Homing do eixo Z",
                "Executa o homing do eixo Z e confere se termina na posição 0.",
                () => GalvoMachineTestRunner.RunZHomingAsync(getApi()),
                requiresPhysicalMotion: true));

            items.Add(new("movimentacao.eixo-z", MachineTestCategory.Movimentacao, "Eixo Z",
                "Sobe e desce o eixo Z 5 mm e confere se retorna à posição inicial.",
                () => GalvoMachineTestRunner.RunZJogAsync(getApi()),
                requiresPhysicalMotion: true));
        }

        return items;
    }

    /// <summary>
    /// Null means the tests may run. The connection is checked before the running light test, so a
    /// disconnected machine reports that first.
    /// </summary>
    private string? GetTestBlockingReason()
    {
        if (!IsGalvoConnected())
        {
            return "Nenhuma máquina conectada.";
        }

        if (IsLightOffsetTestRunning)
        {
            return "Pare o Light de teste de offset (Configurações gerais) antes de rodar os testes.";
        }

        return null;
    }

    /// <summary>
    /// Null when not connected. Otherwise lists the signed-in user or a not-authenticated line, the
    /// machine name, the model and a fixed USB line, plus the Z status text for ESP models.
    /// </summary>
    private IReadOnlyList<string>? GetTestReportHeaderLines()
    {
        if (!IsGalvoConnected())
        {
            return null;
        }

        var lines = new List<string>
        {
            _account.IsLoggedIn ? $"Usuário: {_account.UserName} ({_account.UserEmail})" : "Usuário: não autenticado",
            $"Máquina: {SelectedMachineName}",
            $"Modelo: {_currentMachineModel}",
            "Conexão: USB"
        };
        if (HasEsp)
        {
            lines.Add($"Módulo do eixo Z: {ZMachineStatusText}");
        }

        return lines;
    }

    /// <summary>
    /// Creates the folder on every call so the returned path can be written at once. The suite's
    /// light test uses a different file name from the offset test below, so the two tests write
    /// separate files.
    /// </summary>
    private static string GetLightTestGCodePath()
    {
        var directory = Path.Combine(CaminhosDiretorios.BaseAppData, "Galvo", "Calibration");
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, "machine-test-light-10x10.gcode");
    }

    private static string GetLightOffsetTestGCodePath()
    {
        var directory = Path.Combine(CaminhosDiretorios.BaseAppData, "Galvo", "Calibration");
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, "light-offset-test-10x10.gcode");
    }

    /// <summary>
    /// Creates the folder on every call so callers can write cache and parameter files into it
    /// directly.
    /// </summary>
    private string GetGalvoCacheDirectoryPath()
    {
        var directory = Path.Combine(CaminhosDiretorios.BaseAppData, "Galvo");
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Per-model settings cache: the model's cache key followed by "-settings.json".
    /// </summary>
    private string GetLocalSettingsCachePath() =>
        Path.Combine(GetGalvoCacheDirectoryPath(), $"{GalvoMachineFileResolver.CacheKey(_currentMachineModel)}-settings.json");

    /// <summary>
    /// Per-model correction cache: the model's cache key followed by "-correction.cor".
    /// </summary>
    private string GetLocalCorrectionCachePath() =>
        Path.Combine(GetGalvoCacheDirectoryPath(), $"{GalvoMachineFileResolver.CacheKey(_currentMachineModel)}-correction.cor");

    /// <summary>
    /// Copia o arquivo para o cache local; quando <paramref name="kind"/>
    /// é informado, registra a origem (fonte ou cache do sistema) desse arquivo.
    /// </summary>
    private async Task CacheFileAsync(string sourcePath, string destinationPath, GalvoFileKind? kind = null)
    {
        try
        {
            // Skips a missing source, and skips copying a file onto itself, which would otherwise
            // open the same file for reading and truncate it through FileMode.Create.
            if (!File.Exists(sourcePath) || GalvoFileOriginStore.SamePath(sourcePath, destinationPath))
            {
                return;
            }

            var destinationDirectory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }

            // An existing destination is overwritten, and no other handle may open it while the
            // copy is written.
            await using (var sourceStream = File.Open(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            await using (var destinationStream = File.Open(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await sourceStream.CopyToAsync(destinationStream);
            }

            // Records the origin only when a kind is given; the UV refresh in
            // ResolveSettingsPathWithFallbackAsync passes none.
            if (kind is { } fileKind)
            {
                FileOrigins.Record(fileKind, sourcePath, destinationPath, IsBundledFile(sourcePath), DateTime.Now);
                RefreshFileOrigins();
            }
        }
        catch (Exception)
        {
            // Origem é informativa: falhar ao registrar não deve impedir o uso do arquivo.
        }
    }

    /// <summary>
    /// Tries, in order, the local cache, the bundled file (copied into the cache, or used directly
    /// if the copy fails), and the path the API reports. A blank API path gives null. For the
    /// DueUltra model, a cache file without the UV marker is first overwritten by the bundled
    /// settings.
    /// </summary>
    private async Task<string?> ResolveSettingsPathWithFallbackAsync(GalvoApi api, GalvoMachineFiles machineFiles)
    {
        var localCachePath = GetLocalSettingsCachePath();

        if (_currentMachineModel == MachineModel.DueUltra &&
            File.Exists(machineFiles.SettingsPath) &&
            !HasUvSource(localCachePath))
        {
            // Due Ultra: o JSON resource da máquina descreve o laser UV. Se o cache
            // local ainda tem um arquivo antigo de outro modelo, o cache precisa ser
            // refeito — senão a máquina continua com o arquivo errado.
            await CacheFileAsync(machineFiles.SettingsPath, localCachePath);
        }

        if (File.Exists(localCachePath))
        {
            return localCachePath;
        }

        if (File.Exists(machineFiles.SettingsPath))
        {
            await CacheFileAsync(machineFiles.SettingsPath, localCachePath, GalvoFileKind.Settings);
            return File.Exists(localCachePath) ? localCachePath : machineFiles.SettingsPath;
        }

        var pathFromApi = await api.GetSettingsPathAsync();
        return string.IsNullOrWhiteSpace(pathFromApi) ? null : pathFromApi;
    }

    /// <summary>
    /// Verdadeiro quando o arquivo de configurações desta máquina é o de laser UV
    /// (source: uv) — o formato do modelo Due Ultra.
    /// </summary>
    private static bool HasUvSource(string settingsPath)
    {
        // Any missing file, read error or JSON parse error gives false. For the DueUltra model
        // that makes the caller copy the bundled settings over the cache again.
        try
        {
            return File.Exists(settingsPath) &&
                   JObject.Parse(File.ReadAllText(settingsPath))["source"]?.ToString() == "uv";
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The same cache, bundled, then API order as the settings lookup, without the per-model
    /// refresh.
    /// </summary>
    private async Task<string?> ResolveCorrectionPathWithFallbackAsync(GalvoApi api, GalvoMachineFiles machineFiles)
    {
        var localCachePath = GetLocalCorrectionCachePath();
        if (File.Exists(localCachePath))
        {
            return localCachePath;
        }

        if (File.Exists(machineFiles.CorrectionPath))
        {
            await CacheFileAsync(machineFiles.CorrectionPath, localCachePath, GalvoFileKind.Correction);
            return File.Exists(localCachePath) ? localCachePath : machineFiles.CorrectionPath;
        }

        var pathFromApi = await api.GetCorrectionFilePathAsync();
        return string.IsNullOrWhiteSpace(pathFromApi) ? null : pathFromApi;
    }

    /// <summary>
    /// Pushes settings and then correction; a field changes only when a path was found. Errors from
    /// the API are not caught here and reach the caller.
    /// </summary>
    private async Task ApplyMachineFilesWithFallbackAsync()
    {
        var api = GetGalvoApi();
        if (api is null)
        {
            return;
        }

        var machineFiles = GalvoMachineFileResolver.Resolve(_currentMachineModel);

        var settingsPath = await ResolveSettingsPathWithFallbackAsync(api, machineFiles);
        if (!string.IsNullOrWhiteSpace(settingsPath))
        {
            await api.SetSettingsPathAsync(settingsPath);
            SettingsFilePath = settingsPath;
            this.RaisePropertyChanged(nameof(SettingsFilePathDisplay));
        }

        var correctionPath = await ResolveCorrectionPathWithFallbackAsync(api, machineFiles);
        if (!string.IsNullOrWhiteSpace(correctionPath))
        {
            await api.SetCorrectionFilePathAsync(correctionPath);
            CorrectionFilePath = correctionPath;
            this.RaisePropertyChanged(nameof(CorrectionFilePathDisplay));
        }
    }

    /// <summary>
    /// Clears both fields first, so a missing API or a failed read leaves them empty instead of
    /// showing another machine's paths.
    /// </summary>
    private async Task LoadMachineFilesConfigurationAsync()
    {
        SettingsFilePath = string.Empty;
        CorrectionFilePath = string.Empty;

        var api = GetGalvoApi();
        if (api is null)
        {
            return;
        }

        try
        {
            var settingsPath = await api.GetSettingsPathAsync();
            SettingsFilePath = settingsPath ?? string.Empty;

            var correctionPath = await api.GetCorrectionFilePathAsync();
            CorrectionFilePath = correctionPath ?? string.Empty;
            this.RaisePropertyChanged(nameof(SettingsFilePathDisplay));
            this.RaisePropertyChanged(nameof(CorrectionFilePathDisplay));
        }
        catch (Exception)
        {
            // Mantém os campos vazios quando a API ainda não expõe os caminhos.
        }
    }

    /// <summary>
    /// The field is updated before the API call, so the choice shows even without a connection. The
    /// cache copy and origin record happen only after the controller accepted the path.
    /// </summary>
    private async Task SelectSettingsFileAsync()
    {
        var selectedFilePath = await PickFilePathAsync(
            "Selecionar arquivo de configurações",
            "Arquivos JSON",
            "*.json");
        if (string.IsNullOrWhiteSpace(selectedFilePath))
        {
            return;
        }

        SettingsFilePath = selectedFilePath;
        this.RaisePropertyChanged(nameof(SettingsFilePathDisplay));

        var api = GetGalvoApi();
        if (api is null)
        {
            return;
        }

        try
        {
            await api.SetSettingsPathAsync(selectedFilePath);
            await CacheFileAsync(selectedFilePath, GetLocalSettingsCachePath(), GalvoFileKind.Settings);
        }
        catch (Exception)
        {
            // Mantém seleção local mesmo se API estiver indisponível.
        }
    }

    /// <summary>
    /// Cancelling the picker returns without touching the field or the machine.
    /// </summary>
    private async Task SelectCorrectionFileAsync()
    {
        var selectedFilePath = await PickFilePathAsync(
            "Selecionar arquivo de correção",
            "Arquivos de Correção",
            "*.cor");
        if (string.IsNullOrWhiteSpace(selectedFilePath))
        {
            return;
        }

        await ApplyCorrectionFilePathAsync(selectedFilePath);
    }

    /// <summary>
    /// Aplica à máquina um arquivo de correção escolhido (selecionado à mão ou carregado pela
    /// página de calibração). Retorna falso quando a controladora não o aceitou.
    /// </summary>
    private async Task<bool> ApplyCorrectionFilePathAsync(string correctionFilePath)
    {
        // The field shows the new path even when the method returns false.
        CorrectionFilePath = correctionFilePath;
        this.RaisePropertyChanged(nameof(CorrectionFilePathDisplay));

        var api = GetGalvoApi();
        if (api is null)
        {
            return false;
        }

        try
        {
            await api.SetCorrectionFilePathAsync(correctionFilePath);
            await CacheFileAsync(correctionFilePath, GetLocalCorrectionCachePath(), GalvoFileKind.Correction);
            return true;
        }
        catch (Exception)
        {
            // Mantém seleção local mesmo se API estiver indisponível.
            return false;
        }
    }

    private string GetLocalMachineParametersPath() =>
        Path.Combine(GetGalvoCacheDirectoryPath(), $"{GalvoMachineFileResolver.CacheKey(_currentMachineModel)}-parameters.json");

    /// <summary>
    /// Overwrites the per-model cache with indented JSON; write errors reach the caller.
    /// </summary>
    private async Task SaveMachineParametersToLocalCacheAsync(MachineParameters machineParameters)
    {
        var localCachePath = GetLocalMachineParametersPath();
        var serializedParameters = JsonConvert.SerializeObject(machineParameters, Formatting.Indented);
        await File.WriteAllTextAsync(localCachePath, serializedParameters);
    }

    /// <summary>
    /// Returns false when the file is missing, deserializes to null or any step throws, including a
    /// rejected API call. On success both the controller and the fields hold the cached values.
    /// </summary>
    private async Task<bool> TryApplyMachineParametersFromLocalCacheAsync(GalvoApi api)
    {
        var localCachePath = GetLocalMachineParametersPath();
        if (!File.Exists(localCachePath))
            return false;

        try
        {
            var serializedParameters = await File.ReadAllTextAsync(localCachePath);
            var cachedParameters = JsonConvert.DeserializeObject<MachineParameters>(serializedParameters);
            if (cachedParameters is null)
                return false;

            await api.SetParametersAsync(cachedParameters);
            ApplyMachineParameters(cachedParameters);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Parâmetros conhecidos de fábrica do modelo. Só é aplicado quando a máquina
    /// não tem cache local de parâmetros — tipicamente em máquina nova.
    /// </summary>
    private async Task<bool> TryApplyMachineParametersFromTemplateAsync(GalvoApi api)
    {
        // The template comes from the resolver for the current model. Once applied it is also
        // written as the cache, so later loads take the cache branch.
        var templatePath = GalvoMachineFileResolver.ResolveParametersTemplatePath(_currentMachineModel);
        if (!File.Exists(templatePath))
        {
            return false;
        }

        try
        {
            var serializedParameters = await File.ReadAllTextAsync(templatePath);
            var templateParameters = JsonConvert.DeserializeObject<MachineParameters>(serializedParameters);
            if (templateParameters is null)
            {
                return false;
            }

            await api.SetParametersAsync(templateParameters);
            ApplyMachineParameters(templateParameters);
            // Grava o conhecido de fábrica como base: as próximas edições vão para o cache local.
            await SaveMachineParametersToLocalCacheAsync(templateParameters);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Takes the first source that works: the local cache, then the template, then the controller's
    /// own values, which are then written to the cache. Errors leave the current fields untouched.
    /// </summary>
    private async Task LoadMachineParametersWithLocalCacheAsync()
    {
        var api = GetGalvoApi();
        if (api is null)
        {
            return;
        }

        try
        {
            if (await TryApplyMachineParametersFromLocalCacheAsync(api))
            {
                return;
            }

            if (await TryApplyMachineParametersFromTemplateAsync(api))
            {
                return;
            }

            var machineParameters = await api.GetParametersAsync();
            if (machineParameters is null)
            {
                return;
            }

            ApplyMachineParameters(machineParameters);
            await SaveMachineParametersToLocalCacheAsync(machineParameters);
        }
        catch (Exception)
        {
            // Mantém valores atuais dos campos quando a API estiver indisponivel.
        }
    }

    /// <summary>
    /// Used by the view-only refresh: it reads the controller's values without writing the cache or
    /// pushing anything back.
    /// </summary>
    private async Task LoadMachineParametersFromApiAsync()
    {
        var api = GetGalvoApi();
        if (api is null)
        {
            return;
        }

        try
        {
            var machineParameters = await api.GetParametersAsync();
            if (machineParameters is null)
            {
                return;
            }

            ApplyMachineParameters(machineParameters);
        }
        catch (Exception)
        {
            // Mantem valores atuais dos campos quando a API estiver indisponivel.
        }
    }

    /// <summary>
    /// Restaura defaults: volta os caminhos de arquivo do bundle e aplica a configuração
    /// conhecida de fábrica; se ela não existir, cai no fallback (parâmetros da API).
    /// </summary>
    private async Task RestoreDefaultSettingsAsync()
    {
        var api = GetGalvoApi();
        if (api is null)
        {
            return;
        }

        // Both flags are set so that refilling the fields saves nothing; the finally block turns
        // saving on again even if the page was never loaded.
        _isAutoSaveEnabled = false;
        _isApplyingMachineParameters = true;

        try
        {
            var machineFiles = GalvoMachineFileResolver.Resolve(_currentMachineModel);

            // Each bundled file is pushed and cached only if it exists on disk.
            if (File.Exists(machineFiles.SettingsPath))
            {
                await api.SetSettingsPathAsync(machineFiles.SettingsPath);
                await CacheFileAsync(machineFiles.SettingsPath, GetLocalSettingsCachePath(), GalvoFileKind.Settings);
            }

            if (File.Exists(machineFiles.CorrectionPath))
            {
                await api.SetCorrectionFilePathAsync(machineFiles.CorrectionPath);
                await CacheFileAsync(machineFiles.CorrectionPath, GetLocalCorrectionCachePath(), GalvoFileKind.Correction);
            }

            // Reads the paths back from the API, so the fields show what the controller now holds
            // rather than what was sent.
            await LoadMachineFilesConfigurationAsync();

            if (await TryApplyMachineParametersFromTemplateAsync(api))
            {
                return;
            }

            // Sem configuração conhecida para este modelo: fallback — defaults reportados pela API.
            var machineParameters = await api.GetParametersAsync();
            if (machineParameters is null)
            {
                return;
            }

            ApplyMachineParameters(machineParameters);
            await SaveMachineParametersToLocalCacheAsync(machineParameters);
        }
        catch (Exception)
        {
            // Mantém valores anteriores caso a API esteja indisponível.
        }
        finally
        {
            _isApplyingMachineParameters = false;
            _isAutoSaveEnabled = true;
        }
    }

    /// <summary>
    /// Every caller sets _isApplyingMachineParameters first, so these setters fire the pipelines
    /// without saving. Null booleans become false, DrawBbox true becomes "Limites", and any
    /// hatching type other than Sector becomes Linear.
    /// </summary>
    private void ApplyMachineParameters(MachineParameters machineParameters)
    {
        var general = machineParameters.General;
        UseContour = general.UseContour ?? false;
        ConvertToGalvoArea = general.ConvertToGalvoArea ?? false;
        InvertXY = general.InvertXY ?? false;
        FlipX = general.FlipX ?? false;
        FlipY = general.FlipY ?? false;
        AreaSizeMm = general.AreaSizeMm;
        CorrectionX = general.CorrectionX;
        CorrectionY = general.CorrectionY;
        ExecutePin = general.ConveyorStartPin;
        ComandPin = general.ConveyorStopPin;
        MarkOffsetX = general.MarkOffsetX;
        MarkOffsetY = general.MarkOffsetY;
        LightOffsetX = general.LightOffsetX;
        LightOffsetY = general.LightOffsetY;
        SelectedLightMode = (general.DrawBbox ?? false) ? "Limites" : "Desenho";

        var controller = machineParameters.Controller;
        Power = controller.Power;
        MarkSpeed = controller.MarkSpeed;
        LightSpeed = controller.LightSpeed;
        DelayLaserOn = controller.DelayLaserOn;
        DelayLaserOff = controller.DelayLaserOff;
        DelayPolygon = controller.DelayPolygon;
        DelayEnd = controller.DelayEnd;
        Frequency = controller.Frequency;

        var hatching = machineParameters.Hatching;
        UseHatching = hatching.UseHatching ?? false;
        SelectedHatchingType = hatching.HatchingType == HatchingTypeEnum.Sector
            ? HatchingTypeEnum.Sector
            : HatchingTypeEnum.Linear;
        LineSpacing = hatching.LineSpacing;

        var svg2GCode = machineParameters.Svg2GCode;
        ArcTolerance = svg2GCode.ArcTolerance;
    }

    /// <summary>
    /// Returns quietly with no API; every other failure reaches the caller. The fields are read
    /// only after the semaphore is acquired, so a waiting save sends the values current when its
    /// turn comes.
    /// </summary>
    private async Task SaveParametersAsync()
    {
        var api = GetGalvoApi();
        if (api is null)
        {
            return;
        }

        await _saveSemaphore.WaitAsync();
        try
        {
            var machineParameters = BuildMachineParametersFromUi();
            await api.SetParametersAsync(machineParameters);
            await SaveMachineParametersToLocalCacheAsync(machineParameters);
        }
        catch (Exception)
        {
            // Repassa a falha para quem chamou decidir como avisar o usuário.
            throw;
        }
        finally
        {
            _saveSemaphore.Release();
        }
    }

    /// <summary>
    /// Mirrors ApplyMachineParameters. Nullable fields are copied as they are, so an empty box is
    /// sent as null, while the booleans and hatching type always carry a value.
    /// </summary>
    private MachineParameters BuildMachineParametersFromUi() => new()
    {
        General = new GeneralMachineParameters
        {
            UseContour = UseContour,
            ConvertToGalvoArea = ConvertToGalvoArea,
            InvertXY = InvertXY,
            FlipX = FlipX,
            FlipY = FlipY,
            AreaSizeMm = AreaSizeMm,
            CorrectionX = CorrectionX,
            CorrectionY = CorrectionY,
            ConveyorStartPin = ExecutePin,
            ConveyorStopPin = ComandPin,
            MarkOffsetX = MarkOffsetX,
            MarkOffsetY = MarkOffsetY,
            LightOffsetX = LightOffsetX,
            LightOffsetY = LightOffsetY,
            DrawBbox = string.Equals(SelectedLightMode, "Limites", StringComparison.OrdinalIgnoreCase)
        },
        Controller = new ControllerParameters
        {
            Power = Power,
            MarkSpeed = MarkSpeed,
            LightSpeed = LightSpeed,
            DelayLaserOn = DelayLaserOn,
            DelayLaserOff = DelayLaserOff,
            DelayPolygon = DelayPolygon,
            DelayEnd = DelayEnd,
            Frequency = Frequency
        },
        Hatching = new HatchingParameters
        {
            UseHatching = UseHatching,
            HatchingType = SelectedHatchingType,
            LineSpacing = LineSpacing
        },
        Svg2GCode = new Svg2GCodeParameters
        {
            ArcTolerance = ArcTolerance
        }
    };

    /// <summary>
    /// Allows one file and filters by the given pattern; a cancelled dialog gives null.
    /// </summary>
    private async Task<string?> PickFilePathAsync(string title, string fileTypeName, string pattern)
    {
        var fileType = new FilePickerFileType(fileTypeName)
        {
            Patterns = [pattern]
        };

        var selectedFile = await _fileDialogService.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [fileType]
        });

        return selectedFile?.Path.LocalPath;
    }

    /// <summary>
    /// Created in the constructor from the account's IsPrideRioUser value; CanAccessTests reads it.
    /// </summary>
    private readonly ObservableAsPropertyHelper<bool> _canAccessTests;

    private Task RefreshZMachineStatusAsync() => RefreshZMachineStatusCoreAsync(showBusy: true);

    /// <summary>
    /// The installer starts synchronously; a completed task is returned so the method fits
    /// ReactiveCommand.CreateFromTask. The error dialog uses the installer's own message when there
    /// is one.
    /// </summary>
    private Task OpenDriverInstallerAsync()
    {
        var installer = GalvoDriverInstaller.Launch();
        if (installer.Started)
        {
            ToastRequested?.Invoke("Instalador do driver USB aberto.");
        }
        else
        {
            ErrorDialog.Message = installer.Error ?? "Não foi possível abrir o instalador do driver USB.";
            ErrorDialog.Open();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Has no busy guard of its own. showBusy false is for callers that already hold IsZMachineBusy
    /// or that refresh in the background during a load.
    /// </summary>
    private async Task RefreshZMachineStatusCoreAsync(bool showBusy)
    {
        var api = GetGalvoApi();
        if (api is null)
        {
            ZMachineStatusText = "Conecte a máquina para ler o status BLE";
            return;
        }

        if (showBusy)
        {
            IsZMachineBusy = true;
        }

        try
        {
            var status = await api.GetZStatusAsync();
            ApplyZMachineStatus(status);
        }
        catch (Exception ex)
        {
            ZMachineStatusText = $"Status BLE indisponível: {ex.Message}";
        }
        finally
        {
            if (showBusy)
            {
                IsZMachineBusy = false;
            }
        }
    }

    /// <summary>
    /// Sends the lens, the motor lock and auto-homing in that order. If one call throws, the later
    /// ones are not sent and the status refresh is skipped.
    /// </summary>
    private async Task ApplyZMachineSettingsAsync()
    {
        var api = GetGalvoApi();
        if (api is null || IsZMachineBusy)
        {
            return;
        }

        IsZMachineBusy = true;
        try
        {
            await api.SetZLensAsync(SelectedZLens);
            await api.SetZMotorLockAsync(IsZMotorLocked);
            await api.SetZAutoHomingAsync(IsZAutoHomingEnabled);
            ToastRequested?.Invoke("Configurações da máquina atualizadas.");
            await RefreshZMachineStatusCoreAsync(showBusy: false);
        }
        catch (Exception ex)
        {
            ZMachineStatusText = $"Falha ao aplicar configurações: {ex.Message}";
        }
        finally
        {
            IsZMachineBusy = false;
        }
    }

    /// <summary>
    /// Each field is updated only when the status reports it, so missing values keep the current
    /// selection. For example, PositionMm 12.5, Lens 2, MotorLocked true, homing false and no
    /// firmware give "Firmware: -- | Posição Z: 12.50 mm | Lente: 2 | Motor: travado | Homing
    /// automático: inativo".
    /// </summary>
    private void ApplyZMachineStatus(ZStatusResponse? status)
    {
        if (status?.Lens is int lens && ZLensOptions.Contains(lens))
        {
            SelectedZLens = lens;
        }

        if (status?.MotorLocked is bool motorLocked)
        {
            IsZMotorLocked = motorLocked;
        }

        if (status?.AutomaticHomingEnabled is bool automaticHomingEnabled)
        {
            IsZAutoHomingEnabled = automaticHomingEnabled;
        }

        if (!string.IsNullOrWhiteSpace(status?.BluetoothName))
        {
            // A reported name equal to "padrao" is shown as an empty box; any other name is shown
            // as it is.
            ZMachineBluetoothName = status.BluetoothName == "padrao" ? string.Empty : status.BluetoothName;
        }

        var positionText = status?.PositionMm is { } position ? $"{position:0.00} mm" : "--";
        var lensText = status?.Lens?.ToString() ?? "--";
        var motorText = status?.MotorLocked is { } locked ? (locked ? "travado" : "livre") : "--";
        var homingText = status?.AutomaticHomingEnabled is { } homing ? (homing ? "ativo" : "inativo") : "--";
        var firmwareText = string.IsNullOrWhiteSpace(status?.FirmwareVersion) ? "--" : status.FirmwareVersion.Trim();
        ZMachineStatusText = $"Firmware: {firmwareText} | Posição Z: {positionText} | Lente: {lensText} | Motor: {motorText} | Homing automático: {homingText}";
    }

    /// <summary>
    /// Saves the whole shared UserSettings object through the SettingsManager singleton, not only
    /// the BLE values.
    /// </summary>
    private static void PersistUserSettings()
    {
        SettingsManager.Instance.Save(UserSettings);
    }
}
