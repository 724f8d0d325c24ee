/*
 * Sixteen optional pin states, pin0 to pin15, serialized under those names. A null pin is left out
 * of the JSON, so a payload carries only the pins that were set.
 */
using Newtonsoft.Json;

namespace GalvoGarritixDLL.Models
{
    /// <summary>
    /// When reading, a pin absent from the JSON stays null, so null cannot tell a missing pin from
    /// an explicit null.
    /// </summary>
    public class GPIO
    {
        /// <summary>
        /// Each pin has three states: true, false, or null for not set; only true and false are
        /// written.
        /// </summary>
        [JsonProperty("pin0", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Pin0 { get; set; }

        [JsonProperty("pin1", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Pin1 { get; set; }

        [JsonProperty("pin2", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Pin2 { get; set; }

        [JsonProperty("pin3", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Pin3 { get; set; }

        [JsonProperty("pin4", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Pin4 { get; set; }

        [JsonProperty("pin5", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Pin5 { get; set; }

        [JsonProperty("pin6", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Pin6 { get; set; }

        [JsonProperty("pin7", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Pin7 { get; set; }

        [JsonProperty("pin8", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Pin8 { get; set; }

        [JsonProperty("pin9", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Pin9 { get; set; }

        [JsonProperty("pin10", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Pin10 { get; set; }

        [JsonProperty("pin11", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Pin11 { get; set; }

        [JsonProperty("pin12", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Pin12 { get; set; }

        [JsonProperty("pin13", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Pin13 { get; set; }

        [JsonProperty("pin14", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Pin14 { get; set; }

        /// <summary>
        /// Pin15 is the last property; a higher pin key in incoming JSON has no property to land
        /// on, and Json.NET ignores unknown keys by default.
        /// </summary>
        [JsonProperty("pin15", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Pin15 { get; set; }
    }
}
