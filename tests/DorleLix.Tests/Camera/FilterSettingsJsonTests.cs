/*
 * Checks that FiltersSettings writes each filter with a "type" key through Newtonsoft.Json,
 * restores the right filter class and its values from that key, and refuses a type name it does
 * not know.
 */
using CameraDLL.Models;
using CameraDLL.Models.Filters;
using Newtonsoft.Json;
using Xunit;

namespace DorleLix.Tests.Camera;

public class FilterSettingsJsonTests
{
    [Fact]
    public void Filters_round_trip_through_their_type_key()
    {
        var settings = new FiltersSettings
        {
            Filters = new IFilter[] { new BlurFilter { KSize = 5 }, new GrayScaleFilter() }
        };

        var json = JsonConvert.SerializeObject(settings);
        var back = JsonConvert.DeserializeObject<FiltersSettings>(json)!.Filters.ToList();

        Assert.Contains("\"type\":\"blur\"", json);
        Assert.IsType<BlurFilter>(back[0]);
        Assert.Equal(5, ((BlurFilter)back[0]).KSize);
        Assert.IsType<GrayScaleFilter>(back[1]);
    }

    [Fact]
    public void Unknown_filter_type_is_refused()
    {
        // "sepia" is not a known type key, so deserializing must throw rather than skip the entry.
        Assert.Throws<JsonSerializationException>(() =>
            JsonConvert.DeserializeObject<FiltersSettings>("{\"filters\":[{\"type\":\"sepia\"}]}"));
    }
}
