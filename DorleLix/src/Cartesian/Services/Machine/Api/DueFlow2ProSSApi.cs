/*
 * A Cartesian machine API with the base commands, except for four toggles: front door,
 * temperature, water-level and water-flow sensors. Each of these throws NotSupportedException
 * instead of sending its setting.
 */
using DorleLix.Modules.Shared.Services.Machine.Connection;

namespace DorleLix.Modules.Cartesian.Services.Machine.Api;

public class DueFlow2ProSSApi : CartesianApi
{
    public DueFlow2ProSSApi(IConnection connection) : base(connection)
    {
    }

    /// <summary>
    /// Callers that toggle the door for every machine must catch this exception, because the base
    /// sends $50 here.
    /// </summary>
    public override void EnableFrontDoor(bool enable)
    {
        throw new NotSupportedException("Esta máquina não possui porta frontal.");
    }

    public override void EnableTemperatureSensor(bool enable)
    {
        throw new NotSupportedException("Esta máquina não possui sensor de temperatura.");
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
