/*
 * Conveyor status read from JSON: two health flags, an optional running state, and transport and
 * message strings that default to empty.
 */
using Newtonsoft.Json;

namespace GalvoGarritixDLL.Models
{
    public class ConveyorStatusResponse
    {
        [JsonProperty("communication_ok_ble")]
        public bool CommunicationOkBle { get; set; }

        [JsonProperty("control_ok")]
        public bool ControlOk { get; set; }

        /// <summary>
        /// Nullable, so a missing or null "running" stays null instead of becoming false.
        /// </summary>
        [JsonProperty("running")]
        public bool? Running { get; set; }

        [JsonProperty("transport")]
        public string Transport { get; set; } = string.Empty;

        [JsonProperty("message")]
        public string Message { get; set; } = string.Empty;
    }
}
