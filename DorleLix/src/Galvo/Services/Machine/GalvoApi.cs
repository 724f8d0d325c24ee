using System.Reactive.Disposables;
using System.Reactive.Linq;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.Machine.Api;
using DorleLix.Modules.Shared.Utils;
using GalvoGarritixDLL.Models;

namespace DorleLix.Modules.Galvo.Services.Machine;

/// <summary>
/// GALVO API IMPLEMENTATION - Delegating to GalvoService (Main Entry Point)
/// Height adjustments are sent through two command throttlers; errors are swallowed silently (no UI popups in API level).
/// </summary>
public class GalvoApi : IGalvoApi
{
    private readonly IGalvoService _galvo;

    // Throttler 1: SetStep — envia só 2500ms após o ÚLTIMO click do usuário.
    // Pode receber cmds em sequência rápida ("SetStep_0.05" → "SetStep_1" no teclado): o throttler
    // descarta cmds superados enquanto aguarda, executando apenas quando o usuário para.
    // Após SetStep confirmado → executa a Move automaticamente.
    private readonly CommandThrottler _stepConfigThrottler;

    // Throttler 2: Jog — intervalo de 700ms entre comandos, com no máximo 2 comandos pendentes.
    private readonly CommandThrottler _moveThrottler;

    // Passo atualmente configurado no firmware. null = desconhecido (primeiro comando).
    private float? _currentStepMm;
    
    // ========== DELEGATE EVENTS ==========
    
    /// <summary>
    /// Event OnRequestSent delegated to GalvoService
    /// </summary>
    public event Action<string>? OnRequestSent {
        // Handlers are stored on the service itself, so they stay attached for as long as the
        // service lives, not this wrapper.
        add => _galvo.OnRequestSent += value;
        remove => _galvo.OnRequestSent -= value;
    }

    /// <summary>
    /// Event OnResponseReceived delegated to GalvoService
    /// </summary>
    public event Action<string>? OnResponseReceived {
        add => _galvo.OnResponseReceived += value;
        remove => _galvo.OnResponseReceived -= value;
    }
    
    // ========== API PORT - DELEGATE ==========
    
    /// <summary>
    /// API port delegated to GalvoService
    /// </summary>
    public int ApiPort => _galvo.ApiPort;
    
    // ========== CONSTRUCTOR - DEPENDENCY INJECTION ==========

    public GalvoApi(IGalvoService galvo)
    {
        _galvo = galvo;

        // The second argument 1 keeps at most one pending step change, so only the latest SetStep
        // made during the 2500ms wait is sent.
        _stepConfigThrottler = new CommandThrottler(2500, 1);
        // Errors are dropped here. If MotorSetStep fails, _currentStepMm keeps its old value and
        // the next AdjustHeight sends SetStep again.
        _stepConfigThrottler.OnCommandError += ex => { };

        _moveThrottler = new CommandThrottler(700, 2);
        _moveThrottler.OnCommandExecuted += msg => DebugLog.WriteLine("[API] ✅ Movimento: " + msg);
        // Failed moves are dropped without logging; only successful ones reach DebugLog.
        _moveThrottler.OnCommandError += ex => { };
    }

    // ========== MOTOR CONTROL METHODS ==========

    public void AdjustHeight(float delta)
    {
        // Without this guard a zero delta would snap to the 0.01mm step and move down.
        if (delta == 0f) return;

        // Converte delta recebido para passo válido
        float stepMm   = NearestValidStep(Math.Abs(delta));
        string direction = delta > 0 ? "up" : "down";
        string label   = delta > 0 ? $"Subir {stepMm}mm" : $"Descer {stepMm}mm";

        DebugLog.WriteLine($"[API] 📐 AdjustHeight delta={delta} → passo={stepMm}mm dir={direction}");

        // null never equals a step, so the first call always goes through SetStep. _currentStepMm
        // changes only once SetStep completes, so calls made before then also take this branch.
        if (_currentStepMm != stepMm)
        {
            // Mudança de passo: envia SetStep e depois Move na mesma tarefa (throttler 1)
            // Rápidos pulsos extras são dropados pelo loop se o usuário ainda estiver digitando.
            DebugLog.WriteLine($"[API] 🔧 Mudança de passo: {_currentStepMm?.ToString() ?? "?"} → {stepMm}mm");
            _stepConfigThrottler.EnqueueFireAndForget(async () =>
            {
                await _galvo.MotorSetStep(stepMm);
                // Updated only after MotorSetStep returns without throwing, so the cached step
                // does not run ahead of the firmware.
                _currentStepMm = stepMm;
                DebugLog.WriteLine($"[API] ✅ Passo configurado: {stepMm}mm");
                // This move runs inside the step throttler, not the move throttler, so the 700ms
                // spacing does not apply to it.
                await ExecuteMove(direction, stepMm);
            }, $"SetStep_{stepMm}mm");
        }
        else
        {
            // Mesmo passo: envia o Move pelo throttler 2.
            _moveThrottler.EnqueueFireAndForget(
                () => ExecuteMove(direction, stepMm), label);
        }
    }

    /// <summary>
    /// Executa um passo do motor na direção indicada.
    /// </summary>
    private async Task ExecuteMove(string direction, float stepMm)
    {
        DebugLog.WriteLine($"[API] 🚀 Movendo {direction} {stepMm}mm (1-2 pulsos)");
        // Any direction other than "up" moves down.
        if (direction == "up") await _galvo.MotorRiseStep();
        else                   await _galvo.MotorDownStep();
    }

    public Task SetMotorStepAsync(float stepMm) => _galvo.MotorSetStep(stepMm);

    /// <summary>
    /// As in ExecuteMove, anything other than "up" is treated as down.
    /// </summary>
    public Task MoveMotorAsync(string direction) => direction == "up" ? _galvo.MotorRiseStep() : _galvo.MotorDownStep();

    public Task<ZMoveResponse> MoveZAsync(string direction, double distanceMm)
        => _galvo.MoveZAsync(direction, distanceMm);

    public Task HomeZAsync() => _galvo.HomeZAsync();
    public Task SetFocusCurrentAsync() => _galvo.SetFocusCurrentAsync();
    public Task AutoFocusZAsync(double thicknessMm) => _galvo.AutoFocusZAsync(thicknessMm);
    public Task<ZStatusResponse> GetZStatusAsync() => _galvo.GetZStatusAsync();
    public Task SetZBluetoothNameAsync(string name) => _galvo.SetZBluetoothNameAsync(name);
    public Task SetZLensAsync(int lens) => _galvo.SetZLensAsync(lens);
    public Task SetZMotorLockAsync(bool locked) => _galvo.SetZMotorLockAsync(locked);
    public Task SetZAutoHomingAsync(bool enabled) => _galvo.SetZAutoHomingAsync(enabled);

    /// <summary>Retorna o passo válido mais próximo de <paramref name="abs"/>.</summary>
    private static float NearestValidStep(float abs)
    {
        // ValidSteps must not be empty. For example, 0.07 is 0.02 from 0.05 and 0.03 from 0.1, so
        // 0.05 wins, and anything above 1 gives 1. Only a strictly smaller difference replaces
        // best, so an exact tie keeps the smaller step.
        float best = ValidSteps[0];
        float bestDiff = Math.Abs(abs - best);
        foreach (float s in ValidSteps)
        {
            float diff = Math.Abs(abs - s);
            if (diff < bestDiff) { best = s; bestDiff = diff; }
        }
        return best;
    }

    public Task SetSettingsPathAsync(string filePath)
        => _galvo.SetSettingsPathAsync(filePath);

    public Task SetCorrectionFilePathAsync(string filePath)
        => _galvo.SetCorrectionFilePathAsync(filePath);

    public Task<string> GetSettingsPathAsync()
        => _galvo.GetSettingsPathAsync();

    public Task<string> GetCorrectionFilePathAsync()
        => _galvo.GetCorrectionFilePathAsync();

    
    public Task SetParametersAsync(GalvoGarritixDLL.Models.MachineParameters machineParameters) => _galvo.SetParametersAsync(machineParameters);

    public Task<string> GetDoorStateAsync() => _galvo.GetDoorStateAsync();
    public Task<MachineStatus> GetMachineStatusAsync() => _galvo.GetMachineStatusAsync();
    public Task ExecuteMarkAsync() => _galvo.ExecuteMark();
    public Task ExecuteLightAsync() => _galvo.ExecuteLight();
    public Task StartConveyorAsync() => _galvo.StartConveyorAsync();
    public Task StopConveyorAsync() => _galvo.StopConveyorAsync();
    public Task<ConveyorStatusResponse> GetConveyorStatusAsync() => _galvo.GetConveyorStatusAsync();
    public Task SetConveyorSpeedAsync(int speedHz) => _galvo.SetConveyorSpeedAsync(speedHz);
    public Task StopExecutionAsync() => _galvo.StopExecution();

    public void SetGCodePath(string filePath) => _galvo.SetGCodePath(filePath);

    public Task SetGCodePathAsync(string filePath) => _galvo.SetGCodePath(filePath);

    public Task<MachineParameters?> GetParametersAsync()
        => _galvo.GetParametersAsync();


    public void AddFileToMarkQueue(string filePath, string dataPath = "", MachineParameters? machineParameters = null) => _galvo.AddFileToMarkQueue(filePath, dataPath, machineParameters);
    public void ClearFilesToMarkQueue() => _galvo.ClearFilesToMarkQueue();
    public bool IsFilesToMarkQueueEmpty() => _galvo.IsFilesToMarkQueueEmpty();
    public async Task MarkQueueAsync()
    {
        // This loop relies on MarkNextAsync taking one file off the queue per call. An exception
        // from it ends the loop and reaches the caller.
        while (!_galvo.IsFilesToMarkQueueEmpty())
        {
            await _galvo.MarkNextAsync();
        }
    }
    public Task<string> MarkNextAsync() => _galvo.MarkNextAsync();
    public Task JumpToPositionAsync(double x, double y) => _galvo.JumpToPositionAsync(x, y);

    public Task<List<EspBluetoothDevice>> GetEspBluetoothScanAsync()
        => _galvo.GetEspBluetoothScanAsync();

    public Task<EspBluetoothStatus> GetEspBluetoothStatusAsync()
        => _galvo.GetEspBluetoothStatusAsync();

    public Task<EspBluetoothSettings> SetEspBluetoothSettingsAsync(EspBluetoothOptions options)
        => _galvo.SetEspBluetoothSettingsAsync(options);

    public Task<EspBluetoothStatus> ConnectEspBluetoothAsync(EspBluetoothConnectRequest request)
        => _galvo.ConnectEspBluetoothAsync(request);

    public Task<EspBluetoothStatus> DisconnectEspBluetoothAsync()
        => _galvo.DisconnectEspBluetoothAsync();

    public Task<FirmwareOtaResult> UpdateEspFirmwareOverBluetoothAsync(string filePath)
        => _galvo.UpdateEspFirmwareOverBluetoothAsync(filePath);

    public Task<FirmwareOtaStatus> GetFirmwareOtaStatusAsync()
        => _galvo.GetFirmwareOtaStatusAsync();

    public void CancelJob(Shared.Services.Machine.Connection.IConnection conn)
    {
        // This always throws; galvo marking goes through ExecuteMarkAsync or the mark queue.
        throw new NotSupportedException("CancelJob nao e suportado pela API Galvo.");
    }

    public void StartJob(Shared.Services.Machine.Connection.IConnection conn)
    {
        throw new NotSupportedException("StartJob nao e suportado pela API Galvo.");
    }

    /// <summary>
    /// Kept in ascending order so that ties in NearestValidStep resolve to the smaller step.
    /// </summary>
    private static readonly float[] ValidSteps = [0.01f, 0.05f, 0.1f, 0.5f, 1f];
}
