/*
 * Builds the transport object for a connection type. Cartesian links are built from an address,
 * while galvo links wrap a service.
 */
using System;
using DorleLix.Modules.Galvo.Services.Machine;
using DorleLix.Modules.Shared.Services.Machine.Connection;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Shared.Services.Machine.Factory;

public static class ConnectionFactory
{
    public static IConnection CreateCartesian(ConnectionType type, string address, int baudRate = 2000000)
    {
        return type switch
        {
            ConnectionType.USB => new UsbConnection(address, baudRate),
            ConnectionType.WiFi => new WiFiConnection(address),
            _ => throw new ArgumentException("Tipo de conexão inválido.")
        };
    }

    public static IConnection CreateGalvo(ConnectionType type, string address, IGalvoService service)
    {
        // The address is not used here, because the galvo connection is built only from the
        // service; any type other than GalvoUsb throws.
        return type switch
        {
            ConnectionType.GalvoUsb => new GalvoConnection(service),
            _ => throw new ArgumentException("Tipo de conexão inválido.")
        };
    }
}
