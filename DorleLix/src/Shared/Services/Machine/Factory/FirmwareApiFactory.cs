/*
 * Picks the firmware command layer for a machine model and binds it to an already-built connection
 * or galvo service. MachineControllerFactory calls it right after building that transport. Listed
 * cartesian models each map to their own API class, except where noted.
 */
using DorleLix.Modules.Cartesian.Services.Machine.Api;
using DorleLix.Modules.Galvo.Services.Machine;
using DorleLix.Modules.Shared.Services.Machine.Api;
using DorleLix.Modules.Shared.Services.Machine.Connection;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Shared.Services.Machine.Factory;

public static class FirmwareApiFactory
{
    public static IFirmwareApi CreateCartesian(MachineModel model, IConnection connection)
    {
        // Unlisted models fall back to the generic CartesianApi instead of throwing. RalneLinPro
        // shares RalneLinApi.
        return model switch
        {
            MachineModel.DueFlow => new DueFlowApi(connection),
            MachineModel.DueNxt => new DueNxtApi(connection),
            MachineModel.DueNxtV2 => new DueNxtV2Api(connection),
            MachineModel.DueMax => new DueMaxApi(connection),
            MachineModel.DueFlow2 => new DueFlow2Api(connection),
            MachineModel.DueFlow2Pro => new DueFlow2ProApi(connection),
            MachineModel.DueFlow2ProSS => new DueFlow2ProSSApi(connection),
            MachineModel.RalneLin => new RalneLinApi(connection),
            MachineModel.RalneLinPro => new RalneLinApi(connection),
            MachineModel.RalneLinMini => new LandeVoApi(connection),
            _ => new CartesianApi(connection)
        };
    }

    /// <summary>
    /// The model is not consulted: every galvo model gets a GalvoApi over the same service instance
    /// that the galvo connection wraps.
    /// </summary>
    public static IFirmwareApi CreateGalvo(MachineModel model, IGalvoService service)
    {
        return new GalvoApi(service);
    }
}
