/*
 * Adapts the shared cartesian API to the second revision of this doorless model. It behaves the
 * same way: homing goes through SetStart, and door control throws.
 */
using DorleLix.Modules.Shared.Services.Machine.Connection;
using System;

namespace DorleLix.Modules.Cartesian.Services.Machine.Api
{
    public class DueNxtV2Api(IConnection connection) : CartesianApi(connection)
    {
        // -------------------------------------------------------------------------------------------------
        // Este modelo não possui porta frontal. O homing é feito pelo SET_START.
        // -------------------------------------------------------------------------------------------------

        public override void Homing()
        {
            SetStart();
        }

        /// <summary>
        /// The enable argument is ignored. Every call fails with NotSupportedException, so no
        /// command is sent.
        /// </summary>
        public override void EnableFrontDoor(bool enable)
            => throw new NotSupportedException("Esta máquina não possui porta frontal.");
    }
}
