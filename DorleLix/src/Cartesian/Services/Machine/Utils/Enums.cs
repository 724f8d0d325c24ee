/*
 * Groups the enums used by the machine services as nested types. The MachineState members carry
 * Description texts that Common.GetDescription returns for display.
 */
using System.ComponentModel;

namespace DorleLix.Modules.Cartesian.Services.Machine.Utils;

public class Enums
{
    public enum ActuatorType
    {
        Mist,
        MistPwmFadeDuration,
        CoolerStandby,
        CoolerJob,
    }

    /// <summary>
    /// The low and high values, 40 and 100, equal the idle and job cooler defaults in Actuators.
    /// </summary>
    public enum CoolerPointerMode
    {
        off = 0,
        low = 40,
        medium = 70,
        high = 100
    }

    /// <summary>
    /// RotaryAxisService treats Run and Hold as an active job and refuses to apply settings in
    /// those states.
    /// </summary>
    public enum MachineState
    {
        [Description("Operacional")]
        Idle,
        
        [Description("Movimentando")]
        Jog,

        [Description("Trabalhando")]
        Run,

        [Description("Pausado")]
        Hold,


        [Description("Temperatura muito alta")]
        SensorErrorTemperature,

        [Description("Nível de água insuficiente")]
        SensorErrorWaterLevel,

        [Description("Fluxo de água insuficiente")]
        SensorErrorWaterFlow,

        [Description("Erro - Sensores")]
        SensorError,

        [Description("Alerta")]
        Alarm,

        [Description("Tampa de segurança aberta")]
        DoorOpen,

        [Description("Tampa de segurança fechada")]
        DoorClosed,

        [Description("Homing")]
        Home,

        [Description("Fechado")]
        Closed,

        [Description("Medindo kerf")]
        MeasuringKerf
    }

    public enum SensorType
    {
        Therm,
        Level,
        Flowrate,
        Frontdoor
    }
}
