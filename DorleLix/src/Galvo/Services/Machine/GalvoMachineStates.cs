/*
 * Holds the machine's current status as a reactive property and treats only NonExecuting and
 * Executing as connected.
 */
using GalvoGarritixDLL.Models;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Galvo.Services.Machine;

public class GalvoMachineStates : ReactiveObject
{
    [Reactive] public MachineStatus.MachineStatusEnum CurrentStatus { get; set; }

    public static bool IsConnected(MachineStatus.MachineStatusEnum status) =>
        status is MachineStatus.MachineStatusEnum.NonExecuting or MachineStatus.MachineStatusEnum.Executing;
}
