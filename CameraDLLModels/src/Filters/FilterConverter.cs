/*
 * Reads a polymorphic IFilter from JSON by checking the object's "type" string, creating the
 * matching concrete filter, then letting the serializer fill in its remaining properties. Writing
 * is switched off, so output falls back to normal serialization.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace CameraDLL.Models.Filters;
public class FilterConverter:JsonConverter
{
    public override bool CanWrite => false;
    
    public override bool CanConvert(Type objectType) => 
        typeof(IFilter).IsAssignableFrom(objectType);
    
    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        // The whole object is loaded first so "type" can be found wherever it sits among the
        // properties, and the same data can then be replayed into Populate.
        var jObject = JObject.Load(reader);
        var typeString = jObject["type"]?.ToString();

        if (typeString == null)
        {
            throw new JsonSerializationException("Missing type discriminator for filter.");
        }

        // Matching is exact and case-sensitive: {"type":"dilate","ksize":3} yields a DilateFilter
        // with KSize 3 and Iterations null, while "Dilate" throws.
        IFilter result = typeString switch
        {
            "gray_scale" => new GrayScaleFilter(),
            "brightness_contrast" => new BrightnessContrastFilter(),
            "gaussian_blur" => new GaussianBlurFilter(),
            "blur" => new BlurFilter(),
            "canny" => new CannyFilter(),
            "sobel" => new SobelFilter(),
            "color_threshold" => new ColorThresholdFilter(),
            "hsv_threshold" => new HsvThresholdFilter(),
            "dilate" => new DilateFilter(),
            "erode" => new ErodeFilter(),
            _ => throw new JsonSerializationException($"Unknown filter type: {typeString}")
        };

        // Populate the remaining properties of the filter
        serializer.Populate(jObject.CreateReader(), result);
        return result;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        throw new NotImplementedException("FilterConverter is only used for reading.");
    }
}
