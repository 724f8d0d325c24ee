/*
 * Holds the detection parameters sent as JSON: threshold values, area bounds, expected shape,
 * Hough parameters, a nested Kalman filter block, stability and ranking limits, template criteria
 * and rotation options. Every field is nullable and marked NullValueHandling.Ignore. A partly
 * filled instance therefore serializes only the fields that were set, and the remaining keys are
 * absent from the payload.
 */
using Newtonsoft.Json;

namespace CameraDLL.Models
{
    public class DetectionSettings
    {
        [JsonProperty("threshold", NullValueHandling = NullValueHandling.Ignore)]
        public int? Threshold { get; set; }

        [JsonProperty("max_val", NullValueHandling = NullValueHandling.Ignore)]
        public int? MaxVal { get; set; }

        [JsonProperty("min_area", NullValueHandling = NullValueHandling.Ignore)]
        public int? MinArea { get; set; }

        [JsonProperty("max_area", NullValueHandling = NullValueHandling.Ignore)]
        public int? MaxArea { get; set; }

        /// <summary>
        /// The shape name is a free string, not an enum, so it is serialized exactly as given.
        /// </summary>
        [JsonProperty("expected_shape", NullValueHandling = NullValueHandling.Ignore)]
        public string ExpectedShape { get; set; }

        [JsonProperty("shape_match_threshold", NullValueHandling = NullValueHandling.Ignore)]
        public float? ShapeMatchThreshold { get; set; }

        [JsonProperty("hough_circle_sensitivity", NullValueHandling = NullValueHandling.Ignore)]
        public int? HoughCircleSensitivity { get; set; }

        /// <summary>
        /// HoughDp is the only double among the Hough values; the others are ints.
        /// </summary>
        [JsonProperty("hough_dp", NullValueHandling = NullValueHandling.Ignore)]
        public double? HoughDp { get; set; }

        [JsonProperty("hough_min_dist", NullValueHandling = NullValueHandling.Ignore)]
        public int? HoughMinDist { get; set; }

        [JsonProperty("hough_param1", NullValueHandling = NullValueHandling.Ignore)]
        public int? HoughParam1 { get; set; }

        [JsonProperty("hough_min_radius", NullValueHandling = NullValueHandling.Ignore)]
        public int? HoughMinRadius { get; set; }

        [JsonProperty("hough_max_radius", NullValueHandling = NullValueHandling.Ignore)]
        public int? HoughMaxRadius { get; set; }

        /// <summary>
        /// This block is nested: when it is null the whole kalman_filter key is omitted, and when
        /// it is present only its own non-null fields are written.
        /// </summary>
        [JsonProperty("kalman_filter", NullValueHandling = NullValueHandling.Ignore)]
        public KalmanFilterConfig KalmanFilter { get; set; }

        [JsonProperty("stable_frame_count", NullValueHandling = NullValueHandling.Ignore)]
        public int? StableFrameCount { get; set; }

        [JsonProperty("max_stable_drift_px", NullValueHandling = NullValueHandling.Ignore)]
        public float? MaxStableDriftPx { get; set; }

        [JsonProperty("selected_rank", NullValueHandling = NullValueHandling.Ignore)]
        public int? SelectedRank { get; set; }

        [JsonProperty("detection_margin", NullValueHandling = NullValueHandling.Ignore)]
        public float? DetectionMargin { get; set; }

        /// <summary>
        /// Leaving MaxObjects null means the key is not sent at all, which differs from sending 0.
        /// </summary>
        [JsonProperty("max_objects", NullValueHandling = NullValueHandling.Ignore)]
        public int? MaxObjects { get; set; }

        [JsonProperty("stabilize_image", NullValueHandling = NullValueHandling.Ignore)]
        public bool? StabilizeImage { get; set; }

        [JsonProperty("detect_inner_contours", NullValueHandling = NullValueHandling.Ignore)]
        public bool? DetectInnerContours { get; set; }

        // Template criteria (dimension + shape-similarity checks). When the
        // flag is true, detection results include pass/fail for each object.
        [JsonProperty("template_criteria", NullValueHandling = NullValueHandling.Ignore)]
        public TemplateCriteria TemplateCriteria { get; set; }

        /// <summary>
        /// The rotation flag and RotationReferenceEdge are separate optional fields, so either can
        /// be sent without the other. The edge is a free string.
        /// </summary>
        [JsonProperty("auto_rotation_enabled", NullValueHandling = NullValueHandling.Ignore)]
        public bool? AutoRotationEnabled { get; set; }

        [JsonProperty("rotation_reference_edge", NullValueHandling = NullValueHandling.Ignore)]
        public string RotationReferenceEdge { get; set; }
    }
}
