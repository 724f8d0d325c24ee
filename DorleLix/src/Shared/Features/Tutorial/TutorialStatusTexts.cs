using System.Collections.Generic;
using System.Linq;
using DorleLix.Modules.Galvo.Services.Machine;
using DorleLix.Modules.Shared.Services.Machine.Utils;

namespace DorleLix.Modules.Shared.Features.Tutorial;

/// <summary>
/// Textos do painel de status do tutorial de primeira abertura, em linguagem de usuário:
/// o que cada estado significa e o que o usuário deve fazer, sem termos técnicos.
/// </summary>
public static class TutorialStatusTexts
{
    /// <summary>
    /// Both Operational and Working mean a machine is connected and count as OK. Any other status gives the warning, and a blank or
    /// whitespace name is left out of the text.
    /// </summary>
    public static TutorialStatus Connection(MachineStatusType status, string? machineName)
    {
        if (status is MachineStatusType.Operational or MachineStatusType.Working)
            return new(TutorialStatusKind.Ok,
                string.IsNullOrWhiteSpace(machineName) ? "Máquina conectada." : $"Máquina conectada: {machineName}.");

        return new(TutorialStatusKind.Warning,
            "Ainda sem máquina conectada. Faça a busca e conecte para seguir com a máquina de verdade.");
    }

    /// <summary>
    /// Any state other than Installed or Missing falls to Info, meaning the driver cannot be
    /// checked yet.
    /// </summary>
    public static TutorialStatus GalvoDriver(GalvoUsbDriverState state) => state switch
    {
        GalvoUsbDriverState.Installed => new(TutorialStatusKind.Ok,
            "Driver instalado: o Windows já reconhece a controladora com o driver correto."),
        GalvoUsbDriverState.Missing => new(TutorialStatusKind.Warning,
            "Driver ainda não instalado neste computador. Siga os passos acima, com a máquina ligada e o cabo USB conectado."),
        _ => new(TutorialStatusKind.Info,
            "Ainda não dá para verificar: o Windows só conhece a controladora depois da primeira vez que ela é ligada e conectada por USB. Ligue a máquina, conecte o cabo e clique em Verificar agora.")
    };

    public static TutorialStatus ComPorts(IReadOnlyCollection<string> ports)
    {
        // An empty list is reported as a warning rather than as an OK with no names.
        if (ports.Count == 0)
            return new(TutorialStatusKind.Warning,
                "Nenhuma porta COM encontrada. Se a máquina vai por cabo USB, ligue-a e conecte o cabo; se continuar assim, fale com o suporte da Velarion.");

        // COM ports sort by number, so COM2 comes before COM10. Names that don't parse sort last,
        // and ties are ordered by name, ignoring case.
        var ordered = ports.OrderBy(PortNumber).ThenBy(p => p, System.StringComparer.OrdinalIgnoreCase);
        return new(TutorialStatusKind.Ok,
            $"Portas COM encontradas no Windows: {string.Join(", ", ordered)}. Na busca por USB o programa descobre qual delas é a máquina.");
    }

    /// <summary>
    /// "COM" alone leaves an empty suffix, so TryParse fails and the port gets int.MaxValue like
    /// any non-COM name.
    /// </summary>
    private static int PortNumber(string port)
        => port.StartsWith("COM", System.StringComparison.OrdinalIgnoreCase)
            && int.TryParse(port[3..], out var n) ? n : int.MaxValue;
}
