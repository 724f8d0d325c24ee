/*
 * Dilate settings read from a filter's JSON object; ksize and iterations stay null when absent and
 * are left out on write.
 */
using Newtonsoft.Json;
namespace CameraDLL.Models.Filters;
public class DilateFilter : IFilter
{
    [JsonProperty("type")]
    public FilterType Type { get; set; } = FilterType.Dilate;
    [JsonProperty("ksize", NullValueHandling = NullValueHandling.Ignore)]
    public int? KSize { get; set; }
    [JsonProperty("iterations", NullValueHandling = NullValueHandling.Ignore)]
    public int? Iterations { get; set; }
}
