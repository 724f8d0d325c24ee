/*
 * Assembles a controller for a machine by building its connection, then the firmware API on top of
 * it, and handing both to the controller. Cartesian machines also get a MachineContext configured
 * for their model. Galvo machines share one service object between the connection and the API.
 */
using System;
using DorleLix.Modules.Cartesian.Services.Machine;
using DorleLix.Modules.Cartesian.Services.Machine.Context;
using DorleLix.Modules.Galvo.Services.Machine;
using DorleLix.Modules.Shared.Services.Machine.Connection;
using DorleLix.Modules.Shared.Services.Machine.Controller;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Shared.Services.Machine.Factory;

public static class MachineControllerFactory
{
    public static IMachineController Create(
        MachineType type,
        MachineModel model,
        ConnectionType connType,
        string address,
        string name,
        int baudRate = 2000000)
    {
        switch (type)
        {
            case MachineType.Cartesian:
                var cartConnection = ConnectionFactory.CreateCartesian(connType, address, baudRate);
                var cartApi = FirmwareApiFactory.CreateCartesian(model, cartConnection);
                // Each controller gets a fresh context, configured for the model before the
                // controller receives it.
                var machineContext = new MachineContext();
                machineContext.ConfigureForModel(model);
                return new CartesianController(name, cartConnection, cartApi, machineContext, model);
            
            case MachineType.Galvo:
                // One adapter instance feeds both the connection and the API, so both act on the
                // same service; baudRate is not used on this path.
                var galvoService = new GalvoServiceAdapter();
                var galvoConn = ConnectionFactory.CreateGalvo(connType, address, galvoService);
                var galvoApi = FirmwareApiFactory.CreateGalvo(model, galvoService);
                return new GalvoController(name, galvoConn, galvoApi, model);
            
            default:
                throw new NotSupportedException();
        }
    }
}
