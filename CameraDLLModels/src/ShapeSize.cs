/*
 * Width and height as optional floats, used inside Measurement and as a stream resolution; null
 * values are omitted.
 */
using Newtonsoft.Json;

namespace CameraDLL.Models
{
    public class ShapeSize
    {
        [JsonProperty("width", NullValueHandling = NullValueHandling.Ignore)]
        public float? Width { get; set; }

        [JsonProperty("height", NullValueHandling = NullValueHandling.Ignore)]
        public float? Height { get; set; }
    }
}
