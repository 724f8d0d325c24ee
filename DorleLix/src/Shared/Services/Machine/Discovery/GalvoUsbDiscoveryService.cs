/*
 * Reports the galvo models that can be reached over USB without probing any hardware. Each search
 * clears the shared list and rebuilds it from a fixed set of models. Each candidate is filtered by
 * the current machine line, stored under a lock, and announced through OnMachineDiscovered as soon
 * as it is added. The search finishes synchronously before its task is returned.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Utils;

namespace DorleLix.Modules.Shared.Services.Machine.Discovery;

public class GalvoUsbDiscoveryService : IConnections
{
    public ConnectionType ConnectionType => ConnectionType.GalvoUsb;
    public event Action<DiscoveredMachine>? OnMachineDiscovered;
    public IEnumerable<DiscoveredMachine> AvailableMachines => _available;

    private readonly ILogger _logger = LoggerProvider.GetConnectionLogger();
    private readonly List<DiscoveredMachine> _available = new();
    private readonly Func<bool> _includeInternalModels;
    private readonly Func<MachineLine> _currentLine;
    private CancellationTokenSource? _cts;

    public GalvoUsbDiscoveryService(
        Func<bool>? includeInternalModels = null,
        Func<MachineLine>? currentLine = null)
    {
        // By default the internal model is left out and line filtering uses MachineLine.None.
        _includeInternalModels = includeInternalModels ?? (() => false);
        _currentLine = currentLine ?? (() => MachineLine.None);
    }

    public Task Search(CancellationToken cancellationToken = default)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _logger.Information("Iniciando busca GalvoUSB...");

        // Clearing first means subscribers and AvailableMachines see only the results of the
        // latest search.
        lock (_available)
        {
            _available.Clear();
        }

        // The line is read once, so every model in one search is checked against the same line.
        var currentLine = _currentLine();
        Discover(MachineModel.DuePulsa, currentLine);
        Discover(MachineModel.DueUltra, currentLine);

        if (_includeInternalModels())
            Discover(MachineModel.LMW200, currentLine);

        return Task.CompletedTask;
    }

    private void Discover(MachineModel model, MachineLine line)
    {
        if (!MachineLines.AllowsModel(line, model))
            return;

        var machine = new DiscoveredMachine(
            model.GetDescription(),
            "USB",
            model,
            ConnectionType,
            2000000,
            false);

        _logger.Information($"Máquina {machine.Name} detectada na porta USB");

        lock (_available)
        {
            _available.Add(machine);
        }
        // The event is raised after the lock is released, so handlers run without holding it.
        OnMachineDiscovered?.Invoke(machine);
    }

    public void CancelSearch() => _cts?.Cancel();
}
