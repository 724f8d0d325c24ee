/*
 * Machine controller contract bundling a name, a model from the shared machine enums, a connection
 * and a firmware API.
 */
using System.IO.Ports;
using DorleLix.Modules.Shared.Services.Machine.Api;
using DorleLix.Modules.Shared.Services.Machine.Connection;

namespace DorleLix.Modules.Shared.Services.Machine.Controller
{
    public interface IMachineController
    {
        string Name { get; }
        Utils.Enums.MachineModel Model { get; }
        IConnection Connection { get; }
        IFirmwareApi Api { get; }
    }
}
