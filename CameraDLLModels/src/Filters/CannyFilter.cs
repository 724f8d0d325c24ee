/*
 * Canny filter entry with optional thresholds, aperture size and L2Gradient flag, each left out of
 * the JSON when null.
 */
using Newtonsoft.Json;

namespace CameraDLL.Models.Filters
{
    public class CannyFilter : IFilter
    {
        /// <summary>
        /// Unlike the other filter classes, Type has no initializer, so a new instance holds the
        /// enum's default value until it is set.
        /// </summary>
        [JsonProperty("type")]
        public FilterType Type { get; set; }

        [JsonProperty("min_threshold", NullValueHandling = NullValueHandling.Ignore)]
        public int? MinThreshold { get; set; }

        [JsonProperty("max_threshold", NullValueHandling = NullValueHandling.Ignore)]
        public int? MaxThreshold { get; set; }

        [JsonProperty("aperture_size", NullValueHandling = NullValueHandling.Ignore)]
        public int? ApertureSize { get; set; }

        [JsonProperty("l2_gradient", NullValueHandling = NullValueHandling.Ignore)]
        public bool? L2Gradient { get; set; }
    }
}
