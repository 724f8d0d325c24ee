/*
 * Scan result wrapper; Devices starts as an empty list, so a reply without a "devices" key yields
 * no items.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GalvoGarritixDLL.Models
{
    internal class EspBluetoothScanResponse
    {
        [JsonProperty("devices")]
        public List<EspBluetoothDevice> Devices { get; set; } = new List<EspBluetoothDevice>();
    }
}
