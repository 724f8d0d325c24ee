/*
 * Holds the machine's actuator settings and on/off states as ReactiveUI properties, so each change
 * raises a change notification for bindings. The rotary axis configuration is created with the
 * object and cannot be replaced.
 */
using DorleLix.Modules.Cartesian.Services.Machine.Api;
using DorleLix.Modules.Cartesian.Services.Machine.Utils;
using DorleLix.Modules.Shared.Utils;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using static DorleLix.Modules.Cartesian.Services.Machine.Utils.Enums;


namespace DorleLix.Modules.Cartesian.Services.Machine.Context;

public class Actuators: ReactiveObject
{
    [Reactive] public int CoolerPointerPwmJob { get; set; } = 100;
    [Reactive] public int CoolerPointerPwmIdle { get; set; } = 40;

    [Reactive] public bool CoolerOn { get; set; } = false;
    [Reactive] public bool MistOn { get; set; } = false;
    [Reactive] public bool MotorsLocked { get; set; } = false;
    [Reactive] public int MistPwmFadeDuration { get; set; } = 2000;
    /// <summary>
    /// Null means no aim laser power has been set.
    /// </summary>
    [Reactive] public int? AimLaserPower { get; set; } = null;
    public RotaryAxisConfiguration RotaryAxis { get; } = new();
}
