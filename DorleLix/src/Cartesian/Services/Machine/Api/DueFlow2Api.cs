/*
 * Keeps every base Cartesian command unchanged, only passing the connection to the base class.
 */
using DorleLix.Modules.Shared.Services.Machine.Connection;

namespace DorleLix.Modules.Cartesian.Services.Machine.Api;

public class DueFlow2Api : CartesianApi
{
    public DueFlow2Api(IConnection connection) : base(connection)
    {
    }
}
