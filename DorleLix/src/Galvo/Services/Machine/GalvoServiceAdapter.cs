/*
 * Exposes IGalvoService by forwarding every member to the shared GalvoApiService.Instance, held in
 * _svc. The adapter keeps no state of its own, so all instances act on the same underlying
 * service, events and mark queue. Many operations appear twice, under an older name and with an
 * Async suffix, and both forward to the same call. The Z-axis, conveyor-status, Bluetooth and
 * firmware members exist only in Async form.
 */
using GalvoGarritixDLL;
using GalvoGarritixDLL.Models;

namespace DorleLix.Modules.Galvo.Services.Machine;

/// <summary>
/// Adaptador sobre o driver em uso (GalvoGarritixDLL), exposto como <see cref="IGalvoService"/>.
/// </summary>
public class GalvoServiceAdapter : IGalvoService
{
    /// <summary>
    /// Read once from the static Instance when the adapter is built. ShutdownAsync and Initialize
    /// therefore affect every holder of that instance.
    /// </summary>
    private readonly GalvoApiService _svc = GalvoApiService.Instance;

    /// <summary>
    /// Handlers are added to and removed from the shared service's event directly. The shared
    /// service keeps a reference to each subscriber until that subscriber is removed again.
    /// </summary>
    public event Action<string>? OnRequestSent
    {
        add => _svc.OnRequestSent += value;
        remove => _svc.OnRequestSent -= value;
    }

    public event Action<string>? OnResponseReceived
    {
        add => _svc.OnResponseReceived += value;
        remove => _svc.OnResponseReceived -= value;
    }

    public int ApiPort => _svc.ApiPort;

    /// <summary>
    /// Passes the parent process id straight through to the shared service.
    /// </summary>
    public void Initialize(int parentPid) => _svc.Initialize(parentPid);

    public Task ShutdownAsync() => _svc.ShutdownServer();

    public Task<string> GetDoorState() => _svc.GetDoorState();

    public Task<MachineStatus> GetMachineStatus() => _svc.GetMachineStatus();

    public Task ExecuteMark() => _svc.ExecuteMark();

    public Task ExecuteLight() => _svc.ExecuteLight();

    public Task StopExecution() => _svc.StopExecution();

    public Task StartConveyor() => _svc.StartConveyor();

    public Task StopConveyor() => _svc.StopConveyor();

    public Task MotorSetStep(float stepMm) => _svc.MotorSetStep(stepMm);
    public Task MotorRiseStep() => _svc.MotorRiseStep();
    public Task MotorDownStep() => _svc.MotorDownStep();

    // Aliases novos.
    public Task SetMotorStepAsync(float stepMm) => _svc.MotorSetStep(stepMm);
    /// <summary>
    /// Only the exact, case-sensitive string "up" rises. Any other value, including "Up" or null,
    /// lowers by one step.
    /// </summary>
    public Task MoveMotorAsync(string direction) => direction == "up" ? _svc.MotorRiseStep() : _svc.MotorDownStep();

    // Eixo Z.
    public Task<ZMoveResponse?> MoveZAsync(string direction, double distanceMm) => _svc.MoveZ(direction, distanceMm);
    public Task HomeZAsync() => _svc.HomeZ();
    public Task SetFocusCurrentAsync() => _svc.SetFocusCurrent();
    public Task AutoFocusZAsync(double thicknessMm) => _svc.AutoFocusZ(thicknessMm);
    public Task<ZStatusResponse?> GetZStatusAsync() => _svc.GetZStatus();
    public Task SetZBluetoothNameAsync(string name) => _svc.SetZBluetoothName(name);
    public Task SetZLensAsync(int lens) => _svc.SetZLens(lens);
    public Task SetZMotorLockAsync(bool locked) => _svc.SetZMotorLock(locked);
    public Task SetZAutoHomingAsync(bool enabled) => _svc.SetZAutoHoming(enabled);

    public Task SetParameters(MachineParameters machineParameters) => _svc.SetParameters(machineParameters);
    public Task<MachineParameters?> GetParameters() => _svc.GetParameters();

    public Task SetCorrectionFilePath(string filePath) => _svc.SetCorrectionFilePath(filePath);
    /// <summary>
    /// The async wrapper returns the service's string unchanged and may return null.
    /// </summary>
    public async Task<string?> GetCorrectionFilePath() => await _svc.GetCorrectionFilePath();

    public Task SetSettingsPath(string filePath) => _svc.SetSettingsPath(filePath);
    public async Task<string?> GetSettingsPath() => await _svc.GetSettingsPath();

    public Task SetGCodePath(string filePath) => _svc.SetGCodePath(filePath);
    public Task GetGCodePath() => _svc.GetGCodeFilePath();

    // === Async variants ===
    public Task<string> GetDoorStateAsync() => _svc.GetDoorState();
    public Task<MachineStatus> GetMachineStatusAsync() => _svc.GetMachineStatus();
    public Task ExecuteMarkAsync() => _svc.ExecuteMark();
    public Task ExecuteLightAsync() => _svc.ExecuteLight();
    public Task StopExecutionAsync() => _svc.StopExecution();
    public Task StartConveyorAsync() => _svc.StartConveyor();
    public Task StopConveyorAsync() => _svc.StopConveyor();
    public Task<ConveyorStatusResponse?> GetConveyorStatusAsync() => _svc.GetConveyorStatusAsync();
    /// <summary>
    /// The conveyor speed in Hz is sent through the service's SetMotorSpeed call.
    /// </summary>
    public Task SetConveyorSpeedAsync(int speedHz) => _svc.SetMotorSpeed(speedHz);
    public Task SetParametersAsync(MachineParameters machineParameters) => _svc.SetParameters(machineParameters);
    public Task<MachineParameters?> GetParametersAsync() => _svc.GetParameters();
    public Task SetCorrectionFilePathAsync(string filePath) => _svc.SetCorrectionFilePath(filePath);
    public async Task<string?> GetCorrectionFilePathAsync() => await _svc.GetCorrectionFilePath();
    public Task SetSettingsPathAsync(string filePath) => _svc.SetSettingsPath(filePath);
    public async Task<string?> GetSettingsPathAsync() => await _svc.GetSettingsPath();
    public Task SetGCodePathAsync(string filePath) => _svc.SetGCodePath(filePath);
    public Task GetGCodePathAsync() => _svc.GetGCodeFilePath();
    /// <summary>
    /// The queue members are synchronous. The optional dataPath and machineParameters are passed
    /// through exactly as given.
    /// </summary>
    public void AddFileToMarkQueue(string filePath, string dataPath = "", MachineParameters? machineParameters = null)
        => _svc.AddFileToMarkQueue(filePath, dataPath, machineParameters);
    public void ClearFilesToMarkQueue() => _svc.ClearFilesToMarkQueue();
    public bool IsFilesToMarkQueueEmpty() => _svc.IsFilesToMarkQueueEmpty();
    /// <summary>
    /// Returns whatever string MarkNext returns, or null.
    /// </summary>
    public Task<string?> MarkNextAsync() => _svc.MarkNext();

    public Task JumpToPositionAsync(double x, double y) => _svc.JumpToPosition(x, y);
    public Task<List<EspBluetoothDevice>?> GetEspBluetoothScanAsync() => _svc.GetEspBluetoothScan();
    public Task<EspBluetoothStatus?> GetEspBluetoothStatusAsync() => _svc.GetEspBluetoothStatus();
    public Task<EspBluetoothSettings?> SetEspBluetoothSettingsAsync(EspBluetoothOptions options) => _svc.SetEspBluetoothSettings(options);
    public Task<EspBluetoothStatus?> ConnectEspBluetoothAsync(EspBluetoothConnectRequest request) => _svc.ConnectEspBluetooth(request);
    public Task<EspBluetoothStatus?> DisconnectEspBluetoothAsync() => _svc.DisconnectEspBluetooth();
    /// <summary>
    /// The second argument to the service is the fixed value 244, which callers cannot change.
    /// </summary>
    public Task<FirmwareOtaResult?> UpdateEspFirmwareOverBluetoothAsync(string filePath) => _svc.UpdateEspFirmwareOverBluetooth(filePath, 244);
    public Task<FirmwareOtaStatus?> GetFirmwareOtaStatusAsync() => _svc.GetFirmwareOtaStatus();
}
