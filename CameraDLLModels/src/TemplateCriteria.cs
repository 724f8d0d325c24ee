/*
 * Criteria for checking detected objects against a template: an enable flag, a target width and
 * height, a similarity threshold, and a shape name with its own threshold. They also include min
 * and max bounds in mm for the long and short sides, and an optional nested ShapeTemplate. Every
 * field is nullable and omitted when null.
 */
using Newtonsoft.Json;

namespace CameraDLL.Models
{
    public class TemplateCriteria
    {
        /// <summary>
        /// Enabled is bool?, so sending nothing differs from sending false.
        /// </summary>
        [JsonProperty("enabled", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Enabled { get; set; }

        [JsonProperty("target_width_mm", NullValueHandling = NullValueHandling.Ignore)]
        public float? TargetWidthMm { get; set; }

        [JsonProperty("target_height_mm", NullValueHandling = NullValueHandling.Ignore)]
        public float? TargetHeightMm { get; set; }

        [JsonProperty("similarity_threshold", NullValueHandling = NullValueHandling.Ignore)]
        public float? SimilarityThreshold { get; set; }

        [JsonProperty("shape", NullValueHandling = NullValueHandling.Ignore)]
        public string Shape { get; set; }

        [JsonProperty("shape_threshold", NullValueHandling = NullValueHandling.Ignore)]
        public float? ShapeThreshold { get; set; }

        /// <summary>
        /// The long-side and short-side bounds are four separate optional limits, and any one of
        /// them may be sent alone.
        /// </summary>
        [JsonProperty("min_long_mm", NullValueHandling = NullValueHandling.Ignore)]
        public float? MinLongMm { get; set; }

        [JsonProperty("max_long_mm", NullValueHandling = NullValueHandling.Ignore)]
        public float? MaxLongMm { get; set; }

        [JsonProperty("min_short_mm", NullValueHandling = NullValueHandling.Ignore)]
        public float? MinShortMm { get; set; }

        [JsonProperty("max_short_mm", NullValueHandling = NullValueHandling.Ignore)]
        public float? MaxShortMm { get; set; }

        [JsonProperty("shape_template", NullValueHandling = NullValueHandling.Ignore)]
        public ShapeTemplate ShapeTemplate { get; set; }
    }
}
