/*
 * Request body to connect to a Bluetooth device by address; the name is sent only when it is not
 * null.
 */
using Newtonsoft.Json;

namespace GalvoGarritixDLL.Models
{
    public class EspBluetoothConnectRequest
    {
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string? Name { get; set; }

        [JsonProperty("address")]
        public string Address { get; set; } = string.Empty;
    }
}
