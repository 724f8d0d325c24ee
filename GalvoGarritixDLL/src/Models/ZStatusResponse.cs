/*
 * Z status read from JSON, keeping the raw lines and a key-value map. The computed properties each
 * parse one key from that map with the invariant culture and return null when the key is missing
 * or does not parse. Because they are JsonIgnore, they are never written back out.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Globalization;

namespace GalvoGarritixDLL.Models
{
    public class ZStatusResponse
    {
        [JsonProperty("raw")]
        public List<string> Raw { get; set; } = new List<string>();

        [JsonProperty("values")]
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();

        [JsonIgnore]
        public double? PositionMm => TryGetDouble("POS");

        [JsonIgnore]
        public int? Lens => TryGetInt("EL");

        [JsonIgnore]
        public bool? AutomaticHomingEnabled => TryGetBool("HA");

        [JsonIgnore]
        public bool? MotorLocked => TryGetBool("TM");

        [JsonIgnore]
        public string BluetoothName => TryGetValue("BN") ?? string.Empty;

        [JsonIgnore]
        public string FirmwareVersion => TryGetValue("VER") ?? string.Empty;

        [JsonProperty("status")]
        public string Status { get; set; } = string.Empty;

        [JsonProperty("device_name")]
        public string DeviceName { get; set; } = string.Empty;

        [JsonProperty("device_address")]
        public string DeviceAddress { get; set; } = string.Empty;

        private string? TryGetValue(string key)
        {
            // Values becomes null when the JSON holds "values": null, so this guard keeps the
            // lookup from throwing.
            if (Values == null)
                return null;

            return Values.TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>
        /// The invariant culture makes "12.5" parse as 12.5 whatever the machine locale is. A
        /// missing key passes null, which TryParse rejects, so the result is null.
        /// </summary>
        private double? TryGetDouble(string key)
        {
            return double.TryParse(
                TryGetValue(key),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var value)
                ? value
                : null;
        }

        private int? TryGetInt(string key)
        {
            return int.TryParse(
                TryGetValue(key),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var value)
                ? value
                : null;
        }

        /// <summary>
        /// "1" and "0" are checked first, then "true" or "false" in any letter case through
        /// bool.TryParse. Values such as "yes" or "2" give null.
        /// </summary>
        private bool? TryGetBool(string key)
        {
            var value = TryGetValue(key);
            if (value == "1")
                return true;
            if (value == "0")
                return false;

            return bool.TryParse(value, out var parsed) ? parsed : null;
        }
    }
}
