/*
 * Session contract holding the current machine controller and the chosen galvo profile, both
 * settable.
 */
using DorleLix.Modules.Shared.Services.Machine.Controller;

namespace DorleLix.Modules.Shared.Services.Session;

public enum GalvoMachineProfile
{
    Pulsa,
    UV
}

public interface ISession
{
    IMachineController Controller { get; set; }

    GalvoMachineProfile GalvoMachineProfile { get; set; }
}
