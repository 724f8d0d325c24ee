/*
 * Gaussian blur settings, a kernel size and an X sigma, each left null when the JSON omits it and
 * skipped on write.
 */
using Newtonsoft.Json;
namespace CameraDLL.Models.Filters;
public class GaussianBlurFilter : IFilter
{
    [JsonProperty("type")]
    public FilterType Type { get; set; } = FilterType.GaussianBlur;
    
    [JsonProperty("ksize", NullValueHandling = NullValueHandling.Ignore)]
    public int? KSize { get; set; }

    [JsonProperty("sigmaX", NullValueHandling = NullValueHandling.Ignore)]
    public float? SigmaX { get; set; }
}
