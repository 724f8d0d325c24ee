using Newtonsoft.Json;

namespace GalvoGarritixDLL.Models
{
    /// <summary>
    /// Represents parameters for a text object to be converted.
    /// </summary>
    public class TextParameters
    {
        /// <summary> Text to be converted </summary>
        [JsonProperty("text", NullValueHandling = NullValueHandling.Ignore)]
        public string? Text { get; set; }

        /// <summary> Font </summary>
        [JsonProperty("font", NullValueHandling = NullValueHandling.Ignore)]
        public string? Font { get; set; }

        /// <summary> Font size </summary>
        [JsonProperty("font_size", NullValueHandling = NullValueHandling.Ignore)]
        public int? FontSize { get; set; }

        /// <summary> Text x offset [mm] </summary>
        [JsonProperty("offset_x", NullValueHandling = NullValueHandling.Ignore)]
        public float? OffsetX { get; set; }

        /// <summary> Text y offset [mm] </summary>
        [JsonProperty("offset_y", NullValueHandling = NullValueHandling.Ignore)]
        public float? OffsetY { get; set; }

        /// <summary> Text rotation [deg] </summary>
        [JsonProperty("rotation_deg", NullValueHandling = NullValueHandling.Ignore)]
        public float? RotationDeg { get; set; }
    }
}
