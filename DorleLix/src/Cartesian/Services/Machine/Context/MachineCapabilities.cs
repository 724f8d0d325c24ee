/*
 * Holds reactive on/off flags for the features a connected machine offers, and each flag raises a
 * change notification when set. MachineContext creates one instance, and its ConfigureForModel
 * switches most flags off for one model.
 */
using ReactiveUI.Fody.Helpers;
using ReactiveUI;

namespace DorleLix.Modules.Cartesian.Services.Machine.Context;

public class MachineCapabilities : ReactiveObject
{
    [Reactive] public bool HasSensors { get; set; }
    [Reactive] public bool HasTemperatureSensor { get; set; }
    [Reactive] public bool HasWaterLevelSensor { get; set; }
    [Reactive] public bool HasWaterFlowSensor { get; set; }
    [Reactive] public bool HasCoolerPwm { get; set; }
    [Reactive] public bool HasCoolerActuator { get; set; }
    [Reactive] public bool CoolerPointerIsLed { get; set; }
    [Reactive] public bool HasZAxis { get; set; }
    [Reactive] public bool HasRotaryAxis { get; set; }
    [Reactive] public bool FirmwareStoresRotaryAxis { get; set; }
    [Reactive] public bool HasSdCard { get; set; }
    [Reactive] public bool HasWifiSettings { get; set; }
    [Reactive] public bool HasActuators { get; set; }
    [Reactive] public bool HasHoming { get; set; }
    [Reactive] public bool HasSpindleSpeedCoefficient { get; set; }
    [Reactive] public bool HasMotorLock { get; set; }
    [Reactive] public bool HasSetStart { get; set; }

    /// <summary>
    /// Every feature starts on except CoolerPointerIsLed, FirmwareStoresRotaryAxis and
    /// HasSpindleSpeedCoefficient, which keep the default false. Any flag not switched off later
    /// stays on.
    /// </summary>
    public MachineCapabilities()
    {
        HasSensors = true;
        HasTemperatureSensor = true;
        HasWaterLevelSensor = true;
        HasWaterFlowSensor = true;
        HasCoolerPwm = true;
        HasCoolerActuator = true;
        HasZAxis = true;
        HasRotaryAxis = true;
        HasSdCard = true;
        HasWifiSettings = true;
        HasActuators = true;
        HasHoming = true;
        HasMotorLock = true;
        HasSetStart = true;
    }
}
