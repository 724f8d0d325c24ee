/*
 * Hue, saturation and value bounds for an HSV threshold, read as integers; any bound absent from
 * the JSON stays null, and null bounds are omitted when written.
 */
using Newtonsoft.Json;
namespace CameraDLL.Models.Filters;
public class HsvThresholdFilter : IFilter
{
    [JsonProperty("type")]
    public FilterType Type { get; set; } = FilterType.HsvThreshold;
    // Hue
    [JsonProperty("hMin", NullValueHandling = NullValueHandling.Ignore)]
    public int? HMin { get; set; }

    /// <summary>
    /// hMin and hMax form one range, but the two properties are independent, so either may be set
    /// without the other.
    /// </summary>
    [JsonProperty("hMax", NullValueHandling = NullValueHandling.Ignore)]
    public int? HMax { get; set; }

    // Saturation
    [JsonProperty("sMin", NullValueHandling = NullValueHandling.Ignore)]
    public int? SMin { get; set; }

    [JsonProperty("sMax", NullValueHandling = NullValueHandling.Ignore)]
    public int? SMax { get; set; }

    // Value (Brightness)
    [JsonProperty("vMin", NullValueHandling = NullValueHandling.Ignore)]
    public int? VMin { get; set; }

    [JsonProperty("vMax", NullValueHandling = NullValueHandling.Ignore)]
    public int? VMax { get; set; }
}
