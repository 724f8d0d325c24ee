/*
 * Brightness/contrast filter entry. A new instance defaults to type BrightnessContrast, brightness
 * 0 and contrast 1.0, and both values are always written.
 */
using Newtonsoft.Json;

namespace CameraDLL.Models.Filters
{
    public class BrightnessContrastFilter : IFilter
    {
        [JsonProperty("type")]
        public FilterType Type { get; set; } = FilterType.BrightnessContrast;

        [JsonProperty("brightness")]
        public int Brightness { get; set; }

        [JsonProperty("contrast")]
        public float Contrast { get; set; } = 1.0f;
    }
}
