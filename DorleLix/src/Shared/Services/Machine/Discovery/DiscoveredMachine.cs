using System.ComponentModel;
using Avalonia.Media;
using DorleLix.Modules.Shared.Services.Machine.Controller;
using DorleLix.Modules.Shared.Services.Machine.Factory;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Shared.Services.Machine.Discovery;

/// <summary>
/// Máquina encontrada por uma varredura, apresentável na tela de detecção.
/// É o "contexto/dados" do card: nome, endereço, ícone do modelo e estado
/// de conexão. Dados imutáveis + <see cref="IsConnected"/>.
/// </summary>
public record DiscoveredMachine(string Name, string Address, MachineModel Model, ConnectionType ConnType, int BaudRate = 2000000, bool OutdatedFirmware = false) : INotifyPropertyChanged
{
    private bool _isConnected;

    /// <summary>
    /// Conexão em andamento: o botão do card mostra o spinner "Conectando..."
    /// e não aceita um segundo clique até o resultado chegar.
    /// </summary>
    private bool _isConnecting;

    /// <summary>
    /// Record equality compares every instance field, including the two connection flags, so the
    /// same machine compares unequal once either flag changes.
    /// </summary>
    public string Name { get; init; } = Name;
    public string Address { get; init; } = Address;
    public MachineModel Model { get; init; } = Model;
    public ConnectionType ConnType { get; init; } = ConnType;
    public int BaudRate { get; init; } = BaudRate;
    public bool OutdatedFirmware { get; init; } = OutdatedFirmware;

    public bool IsConnected
    {
        get => _isConnected;
        set
        {
            // Same value leaves the state as is and raises no notifications.
            if (_isConnected == value) return;
            _isConnected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsConnected)));
            // O visual do card (cor da borda) depende do estado.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CardBorderBrush)));

            // Os 3 estados exclusivos do botão dependem de IsConnected/Connecting.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowConnectButton)));
            // All three button flags are raised from both setters because each depends on both
            // fields; e.g. IsConnected=true with IsConnecting=false leaves only
            // ShowDisconnectButton true.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowConnectingButton)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowDisconnectButton)));
        }
    }
    public bool IsConnecting
    {
        get => _isConnecting;
        set
        {
            if (_isConnecting == value) return;
            _isConnecting = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsConnecting)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowConnectButton)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowConnectingButton)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowDisconnectButton)));
        }
    }
    
    /// <summary>
    /// At most one of these is true; with both flags set, none is, and the card shows no button.
    /// </summary>
    public bool ShowConnectButton => !IsConnected && !IsConnecting;
    public bool ShowConnectingButton => !IsConnected && IsConnecting;
    public bool ShowDisconnectButton => IsConnected && !IsConnecting;
    
    /// <summary>
    /// Cor da borda do card: um azul sólido e forte quando conectada
    /// e um cinza suave caso contrário.
    /// </summary>
    public string CardBorderBrush => IsConnected
        ? "#3B82F6"
        : "#444";

    /// <summary>Caminho do PNG do modelo.</summary>
    public string MachineImagePath => MachineModelImageResolver.GetImagePath(Model);

    /// <summary>Ícone do modelo.</summary>
    public IImage? MachineImage => MachineModelImageResolver.GetImage(Model);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Cria o controlador da máquina descoberta para o tipo informado.
    /// </summary>
    public IMachineController CreateController(MachineType machineType)
        => MachineControllerFactory.Create(machineType, Model, ConnType, Address, Name, BaudRate);
}
