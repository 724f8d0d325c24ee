/*
 * Identical to the base Cartesian API, except that toggling the front door throws
 * NotSupportedException rather than sending $50.
 */
using DorleLix.Modules.Shared.Services.Machine.Connection;

namespace DorleLix.Modules.Cartesian.Services.Machine.Api;

public class DueFlowApi : CartesianApi
{
    public DueFlowApi(IConnection connection) : base(connection)
    {
    }

    public override void EnableFrontDoor(bool enable)
    {
        throw new NotSupportedException("Esta máquina não possui porta frontal.");
    }
}
