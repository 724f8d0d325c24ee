using DorleLix.Modules.Shared.Services.Machine.Controller;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Services.Session;

/// <summary>
/// A sessão do aplicativo: a máquina conectada e o perfil Galvo. Avisa cada troca, para quem
/// acompanha o controlador (páginas de G-code, MachineFeatures).
/// </summary>
public class AppSession : ReactiveObject, ISession
{
    private IMachineController _controller;
    private GalvoMachineProfile _galvoMachineProfile;

    /// <summary>
    /// Null while no machine is connected.
    /// </summary>
    public IMachineController Controller
    {
        get => _controller;
        set => this.RaiseAndSetIfChanged(ref _controller, value);
    }

    public GalvoMachineProfile GalvoMachineProfile
    {
        get => _galvoMachineProfile;
        set => this.RaiseAndSetIfChanged(ref _galvoMachineProfile, value);
    }
}
