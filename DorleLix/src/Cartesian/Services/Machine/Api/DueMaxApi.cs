/*
 * A Cartesian API whose front-door toggle throws NotSupportedException and whose homing request
 * sends the set-start command.
 */
using DorleLix.Modules.Shared.Services.Machine.Connection;

namespace DorleLix.Modules.Cartesian.Services.Machine.Api;

public class DueMaxApi : CartesianApi
{
    public DueMaxApi(IConnection connection) : base(connection)
    {
    }

    /// <summary>
    /// Sends [ESP568] through SetStart in place of the base [ESP582].
    /// </summary>
    public override void Homing()
    {
        // Homing is not supported on Due Max machines
        SetStart();
    }

    public override void EnableFrontDoor(bool enable)
    {
        throw new NotSupportedException("Esta máquina não possui porta frontal.");
    }
}
