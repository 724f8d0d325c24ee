/*
 * JSON payload of laser controller settings, where every property is nullable and left out of the
 * JSON when null, so only the values that were set get sent.
 */
using Newtonsoft.Json;

namespace GalvoGarritixDLL.Models
{
    /// <summary>
    /// Null means "omit", not zero: assigning 0 to a field writes an explicit 0 into the JSON.
    /// </summary>
    public class ControllerParameters
    {
        /// <summary>Power % of laser on</summary>
        [JsonProperty("power", NullValueHandling = NullValueHandling.Ignore)]
        public float? Power { get; set; }

        /// <summary>Marking Speed [mm/s]</summary>
        [JsonProperty("mark_speed", NullValueHandling = NullValueHandling.Ignore)]
        public float? MarkSpeed { get; set; }

        /// <summary>Travel Speed [mm/s]</summary>
        [JsonProperty("light_speed", NullValueHandling = NullValueHandling.Ignore)]
        public float? LightSpeed { get; set; }

        /// <summary>
        /// These four delay values carry no unit in this code, unlike the speed, frequency and
        /// pulse fields.
        /// </summary>
        [JsonProperty("delay_laser_on", NullValueHandling = NullValueHandling.Ignore)]
        public float? DelayLaserOn { get; set; }

        [JsonProperty("delay_laser_off", NullValueHandling = NullValueHandling.Ignore)]
        public float? DelayLaserOff { get; set; }

        [JsonProperty("delay_polygon", NullValueHandling = NullValueHandling.Ignore)]
        public float? DelayPolygon { get; set; }

        [JsonProperty("delay_end", NullValueHandling = NullValueHandling.Ignore)]
        public float? DelayEnd { get; set; }

        /// <summary>Laser Frequency [kHz]</summary>
        [JsonProperty("frequency", NullValueHandling = NullValueHandling.Ignore)]
        public float? Frequency { get; set; }

        /// <summary>Laser Pulse Duration [us]</summary>
        [JsonProperty("q_pulse_us", NullValueHandling = NullValueHandling.Ignore)]
        public float? QPulseUs { get; set; }
    }
}
