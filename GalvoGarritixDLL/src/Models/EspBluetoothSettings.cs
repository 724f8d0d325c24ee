/*
 * Saved Bluetooth settings in snake_case JSON: whether to auto-connect, plus the device address
 * and name, which default to empty strings.
 */
using Newtonsoft.Json;

namespace GalvoGarritixDLL.Models
{
    public class EspBluetoothSettings
    {
        [JsonProperty("auto_connect")]
        public bool AutoConnect { get; set; }

        [JsonProperty("address")]
        public string Address { get; set; } = string.Empty;

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;
    }
}
