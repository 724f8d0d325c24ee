/*
 * Defines the result shapes for lens calibration: a status report, the outcome of capturing one
 * view, and the outcome of computing the calibration. None of these properties use
 * NullValueHandling.Ignore. Null strings and a null Rms are therefore written as JSON null, not
 * omitted. Int and bool keys missing from incoming JSON read as 0 or false.
 */
using Newtonsoft.Json;

namespace CameraDLL.Models
{
    // Camera lens calibration. Distinct from the object calibration's
    // CalibrationInfo / CalibrationFile models.
    public class LensCalibrationStatus
    {
        [JsonProperty("is_calibrated")]
        public bool IsCalibrated { get; set; }

        [JsonProperty("captured_views")]
        public int CapturedViews { get; set; }

        [JsonProperty("min_views")]
        public int MinViews { get; set; }

        /// <summary>
        /// Rms is double?, so a status that has no computed value can carry null instead of a
        /// number.
        /// </summary>
        [JsonProperty("rms")]
        public double? Rms { get; set; }

        [JsonProperty("calibrated_views")]
        public int CalibratedViews { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("image_width")]
        public int ImageWidth { get; set; }

        [JsonProperty("image_height")]
        public int ImageHeight { get; set; }
    }

    public class LensCaptureResult
    {
        [JsonProperty("accepted")]
        public bool Accepted { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("corners")]
        public int Corners { get; set; }

        /// <summary>
        /// Corners and Views are plain ints, so an absent key deserializes as 0.
        /// </summary>
        [JsonProperty("views")]
        public int Views { get; set; }

        // Preview image bytes. Not part of the JSON payload.
        [JsonIgnore]
        public byte[] Image { get; set; }
    }

    /// <summary>
    /// Ok and Error play the same roles as Accepted and Error in LensCaptureResult, but for the
    /// compute step.
    /// </summary>
    public class LensComputeResult
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("views")]
        public int Views { get; set; }

        /// <summary>
        /// Rms is double?, so a compute that produced no value can leave it null.
        /// </summary>
        [JsonProperty("rms")]
        public double? Rms { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }
    }
}
