using DorleLix.Modules.Shared.Services.Machine.Connection;
using GalvoGarritixDLL.Models;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace DorleLix.Modules.Galvo.Services.Machine;

/// <summary>
/// GALVO CONNECTION - PRODUCTION IMPLEMENTATION
/// Implements IConnection interface using GalvoService for direct .NET communication
/// Galvo doesn't use serial communication like Due/Speedy - uses .NET API directly
/// </summary>
public class GalvoConnection: IConnection
{
    private readonly IGalvoService _galvo;
    
    public GalvoConnection(IGalvoService galvo)
    {
        _galvo = galvo;
    }

    // ========== IConnection Implementation ==========

    public IObservable<string> MessageReceived => _messageSubject.AsObservable();

    // Subjects para IConnection interface
    private readonly Subject<string> _messageSubject = new();

    /// <summary>
    /// The task is discarded, so the caller never sees an exception from Initialize.
    /// </summary>
    public void Connect()
    {
        // GalvoConnection inicializa a DLL em thread separada mas não bloqueia Connect()
        Task.Run(() => _galvo.Initialize(System.Environment.ProcessId));
    }

    public Task ConnectAsync()
    {
        // MachineController.Connect() chama este método antes de LoginAsync/SendPing.
        // Retorna imediatamente — Initialize() roda em background (DLL warmup 4-11s).
        return Task.Run(() => _galvo.Initialize(System.Environment.ProcessId));
    }

    /// <summary>
    /// Disconnecting shuts the service down; there is no port to close.
    /// </summary>
    public Task DisconnectAsync() => _galvo.ShutdownAsync();

    public void SendCommand(string command)
    {
        // This always throws; callers must check the machine type before sending raw commands.
        throw new NotSupportedException("Envio de comandos nao e suportado pela conexao Galvo.");
    }

    public void CancelPendingCommands()
    {
        // Galvo nao tem fila no GalvoConnection; comandos sao enviados via GalvoApi/GalvoService.
        // NoOp mantido para satisfazer a interface IConnection.
    }
    
    public Task UploadFile(string fileName, string content, IProgress<int> progress)
    {
        throw new NotSupportedException("Upload de arquivo nao e suportado pela conexao Galvo.");
    }

    public void Dispose()
    {
        // Disposing the subject releases subscribers without OnCompleted, and later subscriptions
        // to MessageReceived throw ObjectDisposedException.
        _messageSubject?.Dispose();
    }
}
