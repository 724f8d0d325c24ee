/*
 * Optional tuning values for the kalman_filter block nested in DetectionSettings: DistThreshold,
 * MaxSkipped, Dt and the process and measurement noise terms. Each value is left out of the JSON
 * when it is null.
 */
using Newtonsoft.Json;

namespace CameraDLL.Models
{
    public class KalmanFilterConfig
    {
        [JsonProperty("dist_threshold", NullValueHandling = NullValueHandling.Ignore)]
        public float? DistThreshold { get; set; }

        [JsonProperty("max_skipped", NullValueHandling = NullValueHandling.Ignore)]
        public int? MaxSkipped { get; set; }

        [JsonProperty("dt", NullValueHandling = NullValueHandling.Ignore)]
        public float? Dt { get; set; }

        [JsonProperty("process_noise", NullValueHandling = NullValueHandling.Ignore)]
        public float? ProcessNoise { get; set; }

        [JsonProperty("measurement_noise", NullValueHandling = NullValueHandling.Ignore)]
        public float? MeasurementNoise { get; set; }
    }
}
