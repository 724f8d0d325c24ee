/*
 * Describes the JSON payload a machine reports about itself: a MACHINE_INFO array of objects whose
 * keys Newtonsoft.Json maps onto these properties by their JsonProperty names. Every value, flags
 * and numbers included, is held as a string, so consumers parse it themselves. Properties default
 * to empty strings, so a key the payload leaves out reads as empty rather than null.
 */
using Newtonsoft.Json;

namespace DorleLix.Modules.Cartesian.Services.Machine.Context;

public class MachineInfo
{
    [JsonProperty("version")] public string Version { get; set; } = string.Empty;
    [JsonProperty("mode")] public string Mode { get; set; } = string.Empty;
    [JsonProperty("ip")] public string Ip { get; set; } = string.Empty;
    [JsonProperty("ssid")] public string Ssid { get; set; } = string.Empty;
    [JsonProperty("apSsid")]  public string ApSsid { get; set; } = string.Empty;
    [JsonProperty("pump")] public string Pump { get; set; } = string.Empty;
    [JsonProperty("cooler")] public string Cooler { get; set; } = string.Empty;
    [JsonProperty("motorsLocked")] public string MotorsLocked { get; set; } = string.Empty;
    /// <summary>
    /// These capability keys share their names with flags on MachineCapabilities but hold text.
    /// Nothing in this class converts between the two.
    /// </summary>
    [JsonProperty("hasSensors")] public string HasSensors { get; set; } = string.Empty;
    [JsonProperty("hasTemperatureSensor")] public string HasTemperatureSensor { get; set; } = string.Empty;
    [JsonProperty("hasWaterLevelSensor")] public string HasWaterLevelSensor { get; set; } = string.Empty;
    [JsonProperty("hasWaterFlowSensor")] public string HasWaterFlowSensor { get; set; } = string.Empty;
    [JsonProperty("hasCoolerPwm")] public string HasCoolerPwm { get; set; } = string.Empty;
    [JsonProperty("coolerPointerIsLed")] public string CoolerPointerIsLed { get; set; } = string.Empty;
    [JsonProperty("hasZAxis")] public string HasZAxis { get; set; } = string.Empty;
    [JsonProperty("hasRotaryAxis")] public string HasRotaryAxis { get; set; } = string.Empty;
    /// <summary>
    /// The rotary enable flag and the diameter in millimetres also arrive as text and must be
    /// parsed before they can feed RotaryAxisConfiguration.
    /// </summary>
    [JsonProperty("rotaryAxisEnabled")] public string RotaryAxisEnabled { get; set; } = string.Empty;
    [JsonProperty("rotaryDiameterMm")] public string RotaryDiameterMm { get; set; } = string.Empty;
    [JsonProperty("hasHoming")] public string HasHoming { get; set; } = string.Empty;
    /// <summary>
    /// Only these four sensor readings are declared nullable, so an explicit JSON null fits their
    /// declared type. The other properties are declared non-null.
    /// </summary>
    [JsonProperty("sensors")] public string? Sensors {get;set;} = string.Empty;
    [JsonProperty("therm")] public string? Therm {get;set;} = string.Empty;
    [JsonProperty("level")] public string? Level {get;set;} = string.Empty;
    [JsonProperty("flowrate")] public string? Flowrate { get; set; } = string.Empty;
    [JsonProperty("wfrMultiplier")] public string WfrMultiplier { get; set; } = string.Empty;
    [JsonProperty("coolerPointerPwmJob")] public string CoolerPointerPwmJob { get; set; } = string.Empty;
    [JsonProperty("coolerPointerPwmIdle")] public string CoolerPointerPwmIdle { get; set; } = string.Empty;
    [JsonProperty("dynamicAcceleration")] public string DynamicAcceleration { get; set; } = string.Empty;
    [JsonProperty("spindleSpeedCoefficient")]public string SpindleSpeedCoefficient { get; set; } = string.Empty;
    [JsonProperty("laserAimPower")] public string LaserAimPower { get; set; } = string.Empty;
    [JsonProperty("softLimits")] public string SoftLimits { get; set; } = string.Empty;
    [JsonProperty("frontDoor")] public string FrontDoor { get; set; } = string.Empty;
    [JsonProperty("automaticHoming")] public string AutomaticHoming { get; set; } = string.Empty;
    [JsonProperty("maxTravelX")] public string MaxTravelX { get; set; } = string.Empty;
    [JsonProperty("maxTravelY")] public string MaxTravelY { get; set; } = string.Empty;
}

/// <summary>
/// Top-level wrapper for the payload. The list starts empty, so a response without the MACHINE_INFO
/// key yields zero entries instead of null.
/// </summary>
public class MachineInfoResponse
{
    [JsonProperty("MACHINE_INFO")]
    public List<MachineInfo> MachineInfo { get; set; } = [];
}
