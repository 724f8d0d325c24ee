/*
 * Groups four StreamSettings blocks under the JSON keys raw, calibrated, filtered and detection.
 * Any block left null is dropped from the serialized output, so a payload can carry only some of
 * the streams.
 */
using Newtonsoft.Json;

namespace CameraDLL.Models
{
    public class CameraSettings
    {
        [JsonProperty("raw", NullValueHandling = NullValueHandling.Ignore)]
        public StreamSettings Raw { get; set; }

        [JsonProperty("calibrated", NullValueHandling = NullValueHandling.Ignore)]
        public StreamSettings Calibrated { get; set; }

        [JsonProperty("filtered", NullValueHandling = NullValueHandling.Ignore)]
        public StreamSettings Filtered { get; set; }

        [JsonProperty("detection", NullValueHandling = NullValueHandling.Ignore)]
        public StreamSettings Detection { get; set; }
    }
}
