/*
 * Blur filter entry whose type tag defaults to FilterType.Blur and whose KSize is omitted from the
 * JSON when null.
 */
using Newtonsoft.Json;

namespace CameraDLL.Models.Filters
{
    public class BlurFilter : IFilter
    {
        [JsonProperty("type")]
        public FilterType Type { get; set; } = FilterType.Blur;

        [JsonProperty("ksize", NullValueHandling = NullValueHandling.Ignore)]
        public int? KSize { get; set; }
    }
}
