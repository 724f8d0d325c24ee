using DorleLix.Modules.Shared.Services.Machine.Discovery;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleLix.Modules.Galvo.Pages.Connection;

public static class GalvoAutoConnectTarget
{
    /// Escolhe o que a reconexão automática tenta reabrir: só uma máquina no endereço salvo. Com a linha
    /// conhecida, a dessa linha; sem ela, a do modelo salvo e por fim qualquer uma nesse endereço.
    public static DiscoveredMachine? ForReconnect(
        IEnumerable<DiscoveredMachine> machines, MachineLine line, string? savedAddress, string? savedModel)
    {
        // With no saved address, or only whitespace, nothing is reconnected.
        string address = savedAddress?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(address)) return null;
        // Only the saved address is trimmed; it is compared without case to each machine's
        // address.
        List<DiscoveredMachine> sameAddress = machines.Where(m => string.Equals(m.Address, address, StringComparison.OrdinalIgnoreCase)).ToList();
        // When the line is known there is no fallback. A machine on another line at the same
        // address gives null.
        if (line is not MachineLine.None)
            return sameAddress.FirstOrDefault(m => MachineLines.Of(m.Model) == line);
        // With no saved model, or one that does not parse, any machine at the address matches.
        bool hasSavedModel = Enum.TryParse(savedModel?.Trim(), true, out MachineModel model);
        // A saved model with no match still falls back to the first machine at the address.
        return sameAddress.FirstOrDefault(m => !hasSavedModel || m.Model == model) ?? sameAddress.FirstOrDefault();
    }

    /// Escolhe o que "Conectar" abre: prefere a máquina da linha atual, sem filtrar por modelo.
    /// Sem máquina da linha, a primeira encontrada.
    public static DiscoveredMachine? ForFirstFound(IEnumerable<DiscoveredMachine> machines, MachineLine line)
    {
        // Materialized so the sequence is enumerated only once, even though it is searched twice.
        List<DiscoveredMachine> found = machines.ToList();
        return (line is not MachineLine.None
                   ? found.FirstOrDefault(m => MachineLines.Of(m.Model) == line)
                   : null)
               ?? found.FirstOrDefault();
    }
}
