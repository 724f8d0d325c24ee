/*
 * Defines a point with optional X and Y doubles. It also defines a calibration payload that pairs
 * a list of image points with a list of real points.
 */
using Newtonsoft.Json;

namespace CameraDLL.Models
{
    public class PointCoordinates
    {
        [JsonProperty("x", NullValueHandling = NullValueHandling.Ignore)]
        public double? X { get; set; }

        [JsonProperty("y", NullValueHandling = NullValueHandling.Ignore)]
        public double? Y { get; set; }
    }

    public class CalibrationPayload
    {
        /// <summary>
        /// Either list is left out of the JSON when it is null.
        /// </summary>
        [JsonProperty("img_coords", NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.List<PointCoordinates> ImgCoords { get; set; }

        [JsonProperty("real_coords", NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.List<PointCoordinates> RealCoords { get; set; }
    }
}
