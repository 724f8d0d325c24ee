using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Galvo.Services.Machine;

/// <summary>
/// Galvo firmware capabilities that may vary by model/version.
/// Keep UI availability checks here so modules do not duplicate model rules.
/// Capacidades do firmware Galvo que podem variar por modelo/versao.
/// </summary>
public static class GalvoMachineCapabilities
{
    /// <summary>
    /// Only LMW200 lacks the ESP; any other model, including None, reports true.
    /// </summary>
    public static bool HasEsp(MachineModel model) => model != MachineModel.LMW200;
}
