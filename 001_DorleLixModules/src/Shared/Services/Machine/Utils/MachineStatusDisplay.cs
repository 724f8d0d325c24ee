namespace DorleLix.Modules.Shared.Services.Machine.Utils;

/// <summary>
/// What the status bar shows for the machine: a title, an optional subtitle and the status type
/// that picks its colour.
/// </summary>
public record MachineStatusDisplay(string Title, string? Subtitle = null, MachineStatusType Type = MachineStatusType.Uninitialized)
{
    /// <summary>Before any machine was connected.</summary>
    public static MachineStatusDisplay Uninitialized { get; } = new("Nenhuma máquina conectada");

    /// <summary>
    /// The Galvo window reads the connection from this title ("Desconectado").
    /// </summary>
    public static MachineStatusDisplay Disconnected { get; } = new("Desconectado", null, MachineStatusType.Disconnected);
}
