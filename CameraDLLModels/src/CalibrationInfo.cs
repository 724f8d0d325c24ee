/*
 * Reports calibration state as an optional flag, the frame size and the bounding-box corner
 * points, with each measurement given in both px and mm through Measurement.
 */
using Newtonsoft.Json;

namespace CameraDLL.Models
{
    public class CalibrationInfo
    {
        [JsonProperty("is_calibrated", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsCalibrated { get; set; }

        [JsonProperty("frame", NullValueHandling = NullValueHandling.Ignore)]
        public Measurement<ShapeSize> Frame { get; set; }

        [JsonProperty("bounding_box", NullValueHandling = NullValueHandling.Ignore)]
        public Measurement<System.Collections.Generic.IEnumerable<PointCoordinates>> BoundingBox { get; set; }
    }
}
