/*
 * Gathers the live machine state into one reactive object: actuators, capabilities, sensors,
 * settings, the SD card listing, states and position, plus the interpreter that works on them. The
 * constructor builds each part. ConfigureForModel then sets the rotary axis letter and, for one
 * model, the capability flags and the interpreter mode. Most parts have public setters and raise
 * change notifications when replaced, so observers can watch each one.
 */
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Cartesian.Services.Machine.Context;

public class MachineContext : ReactiveObject
{
    [Reactive] public Actuators Actuators { get; set; }
    [Reactive] public MachineCapabilities Capabilities { get; set; }
    [Reactive] public Sensors Sensors { get; set; }
    /// <summary>
    /// Settings is assigned only here, in the constructor.
    /// </summary>
    [Reactive] public Settings Settings { get; private set; }
    [Reactive] public SdFileList SdFileList { get; set; }
    [Reactive] public States States { get; set; }
    [Reactive] public Position Position { get; set; }
    [Reactive] public Interpreter Interpreter { get; set; }

    public MachineContext()
    {
        Actuators = new Actuators();
        Capabilities = new MachineCapabilities();
        Sensors = new Sensors();
        Settings = new Settings();
        SdFileList = new SdFileList();
        States = new States();
        Position = new Position();
        // The interpreter is created last, after every other part is assigned, and is handed this
        // context.
        Interpreter = new Interpreter(this);
    }

    /// <summary>
    /// Only RalneLinMini changes capabilities, and flags are never turned back on. Calling this
    /// again with a different model after RalneLinMini leaves those features off.
    /// </summary>
    public void ConfigureForModel(MachineModel model)
    {
        // The axis letter is set for every model, not only for the one handled below.
        Actuators.RotaryAxis.AxisLetter = MachineRotaryAxis.LetterOf(model);

        if (model == MachineModel.RalneLinMini)
        {
            Interpreter.PopulateInfoFromGrblSettings = true;

            Capabilities.HasSensors = false;
            Capabilities.HasTemperatureSensor = false;
            Capabilities.HasWaterLevelSensor = false;
            Capabilities.HasWaterFlowSensor = false;
            Capabilities.HasCoolerPwm = false;
            Capabilities.HasCoolerActuator = false;
            Capabilities.CoolerPointerIsLed = false;
            Capabilities.HasZAxis = false;
            Capabilities.HasRotaryAxis = true;
            Capabilities.FirmwareStoresRotaryAxis = false;
            // The enabled state comes from the interpreter's legacy check, which fits
            // FirmwareStoresRotaryAxis being false. IsEnabled and RequestedEnabled both take that
            // value.
            Actuators.RotaryAxis.UpdateEnabledFromMachine(Interpreter.LegacyRotaryAxisEnabled());
            Capabilities.HasSdCard = false;
            Capabilities.HasWifiSettings = false;
            Capabilities.HasActuators = false;
            Capabilities.HasHoming = false;
            Capabilities.HasMotorLock = false;
            Capabilities.HasSetStart = false;
        }
    }
}
