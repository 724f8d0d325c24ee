using DorleLix.Modules.Shared.Services.Machine.Api;
using DorleLix.Modules.Shared.Services.Machine.Connection;
using DorleLix.Modules.Shared.Services.Machine.Controller;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Galvo.Services.Machine;

/// <summary>
/// GALVO CONTROLLER - PRODUCTION IMPLEMENTATION
/// Implements IMachineController interface using GalvoService for direct .NET communication
/// Galvo doesn't use serial communication like Due/Speedy - uses .NET API directly
/// </summary>
public class GalvoController : IMachineController
{
    public string Name { get; }
    public MachineModel Model { get; }
    public IConnection Connection { get; }
    public IFirmwareApi Api { get; }
    /// <summary>
    /// Each controller creates its own state object rather than receiving one, so states are not
    /// shared between controllers.
    /// </summary>
    public GalvoMachineStates States { get; } = new GalvoMachineStates();
    
    /// <summary>
    /// The model defaults to None, which GalvoMachineCapabilities.HasEsp treats as having an ESP.
    /// </summary>
    public GalvoController(string name, IConnection conn, IFirmwareApi api, MachineModel model = MachineModel.None)
    {
        Name = name;
        Model = model;
        Connection = conn;
        Api = api;
    }
}
