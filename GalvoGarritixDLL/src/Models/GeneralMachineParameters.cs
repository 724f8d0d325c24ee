using Newtonsoft.Json;

namespace GalvoGarritixDLL.Models
{
    /// <summary>
    /// Every field is nullable and left out of the JSON when null, so only the values set are sent.
    /// </summary>
    public class GeneralMachineParameters
    {
        /// <summary> If True, we will apply contour to produce only the boundary serigraphy line of SVG's </summary>
        [JsonProperty("use_contour", NullValueHandling = NullValueHandling.Ignore)]
        public bool? UseContour { get; set; }

        /// <summary> If True, converts the drawing to the galvo area. Interdependent with area_size_mm.</summary>
        [JsonProperty("convert_to_galvo_area", NullValueHandling = NullValueHandling.Ignore)]
        public bool? ConvertToGalvoArea { get; set; }

        /// <summary> Size of the galvo area [mm]. Interdependent with convert_to_galvo_area.</summary>
        [JsonProperty("area_size_mm", NullValueHandling = NullValueHandling.Ignore)]
        public float? AreaSizeMm { get; set; }

        /// <summary> Correction factor on X axis </summary>
        [JsonProperty("correction_x", NullValueHandling = NullValueHandling.Ignore)]
        public float? CorrectionX { get; set; }

        /// <summary> Correction factor on Y axis </summary>
        [JsonProperty("correction_y", NullValueHandling = NullValueHandling.Ignore)]
        public float? CorrectionY { get; set; }

        /// <summary> X offset regarding the laser mark action </summary>
        [JsonProperty("mark_offset_x", NullValueHandling = NullValueHandling.Ignore)]
        public float? MarkOffsetX { get; set; }
        /// <summary> Y offset regarding the laser mark action </summary>
        [JsonProperty("mark_offset_y", NullValueHandling = NullValueHandling.Ignore)]
        public float? MarkOffsetY { get; set; }

        /// <summary> X offset regarding the red light (trajectory vizualization) action</summary>
        [JsonProperty("light_offset_x", NullValueHandling = NullValueHandling.Ignore)]
        public float? LightOffsetX { get; set; }
        /// <summary> Y offset regarding the red light (trajectory vizualization) action</summary>
        [JsonProperty("light_offset_y", NullValueHandling = NullValueHandling.Ignore)]
        public float? LightOffsetY { get; set; }

        /// <summary> Invert the axis. The Y axis will be acorrding with X axis</summary>
        [JsonProperty("invert_xy", NullValueHandling = NullValueHandling.Ignore)]
        public bool? InvertXY { get; set; }

        /// <summary> Flip the X axis </summary>
        [JsonProperty("flip_x", NullValueHandling = NullValueHandling.Ignore)]
        public bool? FlipX { get; set; }

        /// <summary> Flip the Y axis </summary>
        [JsonProperty("flip_y", NullValueHandling = NullValueHandling.Ignore)]
        public bool? FlipY { get; set; }

        /// <summary> Pin that starts the conveyor </summary>
        [JsonProperty("execute_pin", NullValueHandling = NullValueHandling.Ignore)]
        public int? ConveyorStartPin { get; set; }

        /// <summary> Pin that stops the conveyor </summary>
        [JsonProperty("comand_pin", NullValueHandling = NullValueHandling.Ignore)]
        public int? ConveyorStopPin { get; set; }

        /// <summary> Draws a rectangular relative to the SVG bbox with the contour </summary>
        [JsonProperty("draw_bbox", NullValueHandling = NullValueHandling.Ignore)]
        public bool? DrawBbox { get; set; }
    }
}
