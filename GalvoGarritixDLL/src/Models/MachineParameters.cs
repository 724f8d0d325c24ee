/*
 * Top-level machine parameter document in four optional sections, each left out of the JSON when
 * null. MachineStatus holds the raw status text and works out an enum from it on every read
 * through a case-insensitive lookup.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace GalvoGarritixDLL.Models;

/// <summary>
/// Machine Parameters that are sent to the Json file used in GalvoGarritix
/// </summary>
public class MachineParameters
{
    [JsonProperty("controller", NullValueHandling = NullValueHandling.Ignore)]
    public ControllerParameters? Controller { get; set; }

    [JsonProperty("general", NullValueHandling = NullValueHandling.Ignore)]
    public GeneralMachineParameters? General { get; set; }

    [JsonProperty("svg2gcode", NullValueHandling = NullValueHandling.Ignore)]
    public Svg2GCodeParameters? Svg2GCode { get; set; }

    [JsonProperty("hatching", NullValueHandling = NullValueHandling.Ignore)]
    public HatchingParameters? Hatching { get; set; }
}


public class MachineStatus
{
    /// <summary>
    /// The aliases share the numeric values of the main states, so IDLE, NonExecuting, Ready and
    /// Idle all compare equal.
    /// </summary>
    public enum MachineStatusEnum
    {
        Unknown,
        Disconnected,
        Idle,
        Busy,
        // Names the app uses for the same states
        disconnected = Disconnected,
        IDLE = Idle, NonExecuting = Idle, Ready = Idle,
        MARKING = Busy, Executing = Busy, Working = Busy
    }

    [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)]
    public string? StatusStr { get; set; }
    public MachineStatusEnum Status => TranslateMsg(StatusStr);

    /// <summary>
    /// Only three exact texts are known, with case ignored; null or any other text gives Unknown.
    /// Example: "Connected - Busy" maps to Busy, while "connected-busy" without spaces maps to
    /// Unknown.
    /// </summary>
    private MachineStatusEnum TranslateMsg(string apiMessage)
    {
        var dictionary = new Dictionary<string, MachineStatusEnum>(StringComparer.OrdinalIgnoreCase)
            {
                { "disconnected - disconnected", MachineStatusEnum.Disconnected },
                { "connected - idle", MachineStatusEnum.Idle },
                { "connected - busy", MachineStatusEnum.Busy },

            };

        if (apiMessage == null || !dictionary.TryGetValue(apiMessage, out var result))
            return MachineStatusEnum.Unknown;

        return result;
    }
}
