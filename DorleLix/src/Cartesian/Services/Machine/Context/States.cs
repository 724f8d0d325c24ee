/*
 * Reactive machine status: the current state (starting Closed), whether the door pin is open, and
 * an optional sensor error state.
 */
using static DorleLix.Modules.Cartesian.Services.Machine.Utils.Enums;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Cartesian.Services.Machine.Context;

public class States : ReactiveObject
{
    [Reactive] public MachineState CurrentState { get; set; }

    /// <summary>
    /// Every state except Closed counts as connected.
    /// </summary>
    public static bool IsConnected(MachineState state) => state != MachineState.Closed;

    [Reactive] public bool DoorPinOpen { get; set; } = false;

    [Reactive] public MachineState? SensorError { get; set; } = null;

    public States()
    {
        CurrentState = MachineState.Closed;
    }
}
