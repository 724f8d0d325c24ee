using Newtonsoft.Json;

namespace GalvoGarritixDLL.Models
{
    /// <summary>
    /// Request to convert an SVG file.
    /// </summary>
    public class SvgConvertRequest
    {
        /// <summary>
        /// File path
        /// </summary>
        [JsonProperty("filePath", NullValueHandling = NullValueHandling.Ignore)]
        public string? FilePath { get; set; }

        /// <summary>
        /// If True, transform the origin from the canvas top left for the bottom left
        /// </summary>
        [JsonProperty("transform_origin", NullValueHandling = NullValueHandling.Ignore)]
        public bool? TransformOrigin { get; set; }

        /// <summary>
        /// Canvas height. Used to transform the SVG coordinates
        /// </summary>
        [JsonProperty("canvas_height", NullValueHandling = NullValueHandling.Ignore)]
        public int? CanvasHeight { get; set; }
    }
}
