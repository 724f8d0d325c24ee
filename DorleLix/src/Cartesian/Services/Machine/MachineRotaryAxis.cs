using MachineModel = DorleLix.Modules.Shared.Services.Machine.Utils.Enums.MachineModel;

namespace DorleLix.Modules.Cartesian.Services.Machine;

/// <summary>
/// Which axis drives the rotary attachment on each model, and the GRBL setting that holds its
/// steps per mm ($100 + axis index: Z gives "$102", A gives "$103").
/// </summary>
public static class MachineRotaryAxis
{
    // The Mini has no Z axis, so its rotary attachment takes A.
    public static char LetterOf(MachineModel model) => model == MachineModel.RalneLinMini ? 'A' : 'Z';

    public static string StepsPerMmSetting(char axisLetter) =>
        "$" + (100 + "XYZABC".IndexOf(char.ToUpperInvariant(axisLetter)));
}
