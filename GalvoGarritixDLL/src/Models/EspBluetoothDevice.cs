/*
 * One Bluetooth device from a scan, with a name and an address that both default to empty strings.
 */
using Newtonsoft.Json;

namespace GalvoGarritixDLL.Models
{
    public class EspBluetoothDevice
    {
        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("address")]
        public string Address { get; set; } = string.Empty;
    }
}
