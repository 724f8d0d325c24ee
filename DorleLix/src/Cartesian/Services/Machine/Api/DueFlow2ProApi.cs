/*
 * A Cartesian machine API with all base commands, except that the water-level and water-flow
 * sensor toggles throw NotSupportedException instead of sending their $Sensors settings.
 */
using DorleLix.Modules.Shared.Services.Machine.Connection;

namespace DorleLix.Modules.Cartesian.Services.Machine.Api;

public class DueFlow2ProApi : CartesianApi
{
    public DueFlow2ProApi(IConnection connection) : base(connection)
    {
    }

    public override void EnableWaterLevelSensor(bool enable)
    {
        throw new NotSupportedException("Esta máquina não possui sensor de nível.");
    }

    public override void EnableWaterFlowSensor(bool enable)
    {
        throw new NotSupportedException("Esta máquina não possui sensor de fluxo.");
    }
}
