namespace DorleLix.Modules.Shared.Services.Machine.Utils;

/// <summary>
/// What the status bar shows for the machine: a title, an optional subtitle and the status type
/// that picks its colour.
/// </summary>
public record MachineStatusDisplay
{
    public MachineStatusDisplay(string title, string? subtitle = null, MachineStatusType type = MachineStatusType.Uninitialized)
    {
        Title = title;
        Subtitle = subtitle;
        Type = type;
    }

    /// <summary>Before any machine was connected.</summary>
    public static MachineStatusDisplay Uninitialized { get; } = new("Nenhuma máquina conectada");

    /// <summary>
    /// The Galvo window reads the connection from this title ("Desconectado").
    /// </summary>
    public static MachineStatusDisplay Disconnected { get; } = new("Desconectado", null, MachineStatusType.Disconnected);

    public string Title { get; init; }

    public string? Subtitle { get; init; }

    public MachineStatusType Type { get; init; }
}
