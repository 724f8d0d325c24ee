/*
 * Color-threshold filter entry with six optional bounds, RMin through BMax, each omitted when
 * null. Its type tag defaults to FilterType.ColorThreshold.
 */
using Newtonsoft.Json;

namespace CameraDLL.Models.Filters
{
    public class ColorThresholdFilter : IFilter
    {
        [JsonProperty("type")]
        public FilterType Type { get; set; } = FilterType.ColorThreshold;

        /// <summary>
        /// These JSON keys are camelCase (rMin, gMax and so on) rather than the snake_case used
        /// elsewhere in these models. Renaming them breaks the match with the receiving side.
        /// </summary>
        [JsonProperty("rMin", NullValueHandling = NullValueHandling.Ignore)]
        public int? RMin { get; set; }

        [JsonProperty("rMax", NullValueHandling = NullValueHandling.Ignore)]
        public int? RMax { get; set; }

        [JsonProperty("gMin", NullValueHandling = NullValueHandling.Ignore)]
        public int? GMin { get; set; }

        [JsonProperty("gMax", NullValueHandling = NullValueHandling.Ignore)]
        public int? GMax { get; set; }

        [JsonProperty("bMin", NullValueHandling = NullValueHandling.Ignore)]
        public int? BMin { get; set; }

        [JsonProperty("bMax", NullValueHandling = NullValueHandling.Ignore)]
        public int? BMax { get; set; }
    }
}
