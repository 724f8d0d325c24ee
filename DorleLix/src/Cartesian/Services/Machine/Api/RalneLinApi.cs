/*
 * Adapts the shared cartesian API to a model with no front door and no temperature, level or flow
 * sensors. Homing and every other operation keep the base class behaviour. Each override below
 * throws NotSupportedException.
 */
using DorleLix.Modules.Shared.Services.Machine.Connection;
using System;

namespace DorleLix.Modules.Cartesian.Services.Machine.Api
{
    public class RalneLinApi(IConnection connection) : CartesianApi(connection)
    {
        // -------------------------------------------------------------------------------------------------
        // Este modelo não possui porta frontal nem sensores (temperatura / nível / fluxo).
        // -------------------------------------------------------------------------------------------------

        public override void EnableFrontDoor(bool enable)
            => throw new NotSupportedException("Esta máquina não possui porta frontal.");

        /// <summary>
        /// This throws for both values of enable, including a request to disable the sensor.
        /// </summary>
        public override void EnableTemperatureSensor(bool enable)
            => throw new NotSupportedException("Esta máquina não possui sensor de temperatura.");

        /// <summary>
        /// Even disabling the level sensor is unsupported here.
        /// </summary>
        public override void EnableWaterLevelSensor(bool enable)
            => throw new NotSupportedException("Esta máquina não possui sensor de nível.");

        /// <summary>
        /// Any caller that toggles the flow sensor on every model must handle this exception.
        /// </summary>
        public override void EnableWaterFlowSensor(bool enable)
            => throw new NotSupportedException("Esta máquina não possui sensor de fluxo.");
    }
}
