/*
 * Adapts the shared cartesian API to a model with no front door. Homing is delegated to SetStart,
 * and any attempt to switch the door throws instead of reaching the connection.
 */
using DorleLix.Modules.Shared.Services.Machine.Connection;
using System;

namespace DorleLix.Modules.Cartesian.Services.Machine.Api
{
    public class DueNxtApi(IConnection connection) : CartesianApi(connection)
    {
        // -------------------------------------------------------------------------------------------------
        // Este modelo não possui porta frontal. O homing é feito pelo SET_START.
        // -------------------------------------------------------------------------------------------------

        public override void Homing()
        {
            SetStart();
        }

        /// <summary>
        /// This throws for both true and false, so callers must check for NotSupportedException
        /// before relying on the door.
        /// </summary>
        public override void EnableFrontDoor(bool enable)
            => throw new NotSupportedException("Esta máquina não possui porta frontal.");
    }
}
