/*
 * Reply to a Z move: an optional position in millimetres and an optional warning text.
 */
using Newtonsoft.Json;

namespace GalvoGarritixDLL.Models
{
    public class ZMoveResponse
    {
        [JsonProperty("position_mm")]
        public double? PositionMm { get; set; }

        [JsonProperty("warning")]
        public string? Warning { get; set; }
    }
}
