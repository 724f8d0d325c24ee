/*
 * Sobel settings: derivative orders dx and dy, kernel size, and float scale and delta. Each stays
 * null unless the JSON supplies it, and nulls are omitted on write.
 */
using Newtonsoft.Json;
namespace CameraDLL.Models.Filters;
public class SobelFilter : IFilter
{
    [JsonProperty("type")]
    public FilterType Type { get; set; } = FilterType.Sobel;

    [JsonProperty("dx", NullValueHandling = NullValueHandling.Ignore)]
    public int? Dx { get; set; }

    [JsonProperty("dy", NullValueHandling = NullValueHandling.Ignore)]
    public int? Dy { get; set; }
    
    [JsonProperty("ksize", NullValueHandling = NullValueHandling.Ignore)]
    public int? KSize { get; set; }
    
    [JsonProperty("scale", NullValueHandling = NullValueHandling.Ignore)]
    public float? Scale { get; set; }
    
    [JsonProperty("delta", NullValueHandling = NullValueHandling.Ignore)]
    public float? Delta { get; set; }
}
