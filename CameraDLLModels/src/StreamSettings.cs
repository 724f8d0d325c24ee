/*
 * Per-stream options: fps, a resolution given as a ShapeSize, and X and Y flip flags, all optional
 * and omitted when null. CameraSettings and UpdateStreamSettingsPayload both use this type.
 */
using Newtonsoft.Json;

namespace CameraDLL.Models
{
    public class StreamSettings
    {
        [JsonProperty("fps", NullValueHandling = NullValueHandling.Ignore)]
        public int? Fps { get; set; }

        [JsonProperty("resolution", NullValueHandling = NullValueHandling.Ignore)]
        public ShapeSize Resolution { get; set; }

        [JsonProperty("flip_x", NullValueHandling = NullValueHandling.Ignore)]
        public bool? FlipX { get; set; }

        [JsonProperty("flip_y", NullValueHandling = NullValueHandling.Ignore)]
        public bool? FlipY { get; set; }
    }
}
