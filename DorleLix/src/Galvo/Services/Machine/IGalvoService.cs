/*
 * Declares the Galvo backend's operations: lifecycle through Initialize and ShutdownAsync, marking
 * and light output, Z motor and focus, door and machine status, conveyor, parameter and correction
 * or settings file paths, a queue of files to mark, and ESP Bluetooth and firmware updates. Most
 * calls are asynchronous, and most queries return nullable results.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalvoGarritixDLL.Models;

namespace DorleLix.Modules.Galvo.Services.Machine;

/// <summary>
/// The Galvo backend as the Galvo API and connection use it.
/// </summary>
public interface IGalvoService
{
    /// <summary>
    /// Both events pass a string for each request sent to or response received from the backend.
    /// </summary>
    event Action<string>? OnRequestSent;
    event Action<string>? OnResponseReceived;
    int ApiPort { get; }
    void Initialize(int parentPid);
    Task ShutdownAsync();
    Task ExecuteMark();
    Task ExecuteLight();
    Task StopExecution();
    Task MotorSetStep(float stepMm);
    Task MotorRiseStep();
    Task MotorDownStep();
    Task<ZMoveResponse?> MoveZAsync(string direction, double distanceMm);
    Task HomeZAsync();
    Task SetFocusCurrentAsync();
    Task AutoFocusZAsync(double thicknessMm);
    Task<ZStatusResponse?> GetZStatusAsync();
    Task SetZBluetoothNameAsync(string name);
    Task SetZLensAsync(int lens);
    Task SetZMotorLockAsync(bool locked);
    Task SetZAutoHomingAsync(bool enabled);
    Task SetGCodePath(string filePath);
    Task<string> GetDoorStateAsync();
    Task<MachineStatus> GetMachineStatusAsync();
    Task StartConveyorAsync();
    Task StopConveyorAsync();
    /// <summary>
    /// This returns a nullable ConveyorStatusResponse, while IGalvoApi's method of the same name
    /// declares a non-nullable one.
    /// </summary>
    Task<ConveyorStatusResponse?> GetConveyorStatusAsync();
    Task SetConveyorSpeedAsync(int speedHz);
    Task SetParametersAsync(MachineParameters machineParameters);
    Task<MachineParameters?> GetParametersAsync();
    Task SetCorrectionFilePathAsync(string filePath);
    Task<string?> GetCorrectionFilePathAsync();
    Task SetSettingsPathAsync(string filePath);
    Task<string?> GetSettingsPathAsync();
    /// <summary>
    /// dataPath defaults to an empty string and machineParameters to null.
    /// </summary>
    void AddFileToMarkQueue(string filePath, string dataPath = "", MachineParameters? machineParameters = null);
    void ClearFilesToMarkQueue();
    bool IsFilesToMarkQueueEmpty();
    Task<string?> MarkNextAsync();
    Task JumpToPositionAsync(double x, double y);
    Task<List<EspBluetoothDevice>?> GetEspBluetoothScanAsync();
    Task<EspBluetoothStatus?> GetEspBluetoothStatusAsync();
    Task<EspBluetoothSettings?> SetEspBluetoothSettingsAsync(EspBluetoothOptions options);
    Task<EspBluetoothStatus?> ConnectEspBluetoothAsync(EspBluetoothConnectRequest request);
    Task<EspBluetoothStatus?> DisconnectEspBluetoothAsync();
    Task<FirmwareOtaResult?> UpdateEspFirmwareOverBluetoothAsync(string filePath);
    Task<FirmwareOtaStatus?> GetFirmwareOtaStatusAsync();
}
