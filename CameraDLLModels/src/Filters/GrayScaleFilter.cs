/*
 * Gray-scale filter that needs no settings beyond its type discriminator.
 */
using Newtonsoft.Json;
namespace CameraDLL.Models.Filters;
public class GrayScaleFilter : IFilter
{
    [JsonProperty("type")]
    public FilterType Type { get; set; } = FilterType.GrayScale;
}
