using Newtonsoft.Json;

namespace GalvoGarritixDLL.Models
{
    /// <summary>
    /// The only field is nullable and left out when null.
    /// </summary>
    public class Svg2GCodeParameters
    {
        /// <summary> Tolerance for SVG arcs and circles when converting </summary>
        [JsonProperty("arc_tolerance", NullValueHandling = NullValueHandling.Ignore)]
        public float? ArcTolerance { get; set; }
    }
}
