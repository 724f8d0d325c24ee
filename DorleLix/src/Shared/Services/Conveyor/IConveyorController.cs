namespace DorleLix.Modules.Shared.Services.Conveyor;

public interface IConveyorController {
    /// <summary>
    /// A default interface member: implementers that do not override it report themselves as
    /// controlled.
    /// </summary>
    bool IsControlled => true;
    Task StartAsync();
    Task StopAsync();
    void SetSpeed(float speed);
}

/// <summary>
/// No-op controller. The service then only waits for the part to stop on its own.
/// </summary>
public sealed class UncontrolledConveyor : IConveyorController
{
    private UncontrolledConveyor() { }
    // sem controle, a esteira não é controlada pelo app, o app apenas aguarda a parada da esteira
    public bool IsControlled => false;
    public static UncontrolledConveyor Instance { get; } = new();
    public Task StartAsync() => Task.CompletedTask;
    public Task StopAsync() => Task.CompletedTask;
    public void SetSpeed(float speed) { }
}
