/*
 * Bluetooth link state read from JSON: flags for auto-connect, wanted and actual connection and a
 * detected handoff, plus the state text, the current and saved device, and the last error.
 */
using Newtonsoft.Json;

namespace GalvoGarritixDLL.Models
{
    public class EspBluetoothStatus
    {
        [JsonProperty("auto_connect")]
        public bool AutoConnect { get; set; }

        /// <summary>
        /// Kept separate from Connected, so the link that was requested and the one that is
        /// actually up can differ.
        /// </summary>
        [JsonProperty("desired_connection")]
        public bool DesiredConnection { get; set; }

        [JsonProperty("connected")]
        public bool Connected { get; set; }

        [JsonProperty("last_handoff_detected")]
        public bool LastHandoffDetected { get; set; }

        [JsonProperty("state")]
        public string State { get; set; } = string.Empty;

        [JsonProperty("device_address")]
        public string DeviceAddress { get; set; } = string.Empty;

        [JsonProperty("device_name")]
        public string DeviceName { get; set; } = string.Empty;

        [JsonProperty("saved_address")]
        public string SavedAddress { get; set; } = string.Empty;

        [JsonProperty("saved_name")]
        public string SavedName { get; set; } = string.Empty;

        [JsonProperty("last_error")]
        public string LastError { get; set; } = string.Empty;
    }
}
