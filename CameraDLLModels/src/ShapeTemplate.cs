/*
 * Defines the stored template of a reference part: matching parameters plus a list of exemplars,
 * each with a numeric signature and dimensions in mm. ShapeCaptureResult derives from
 * ShapeTemplate, and TemplateCriteria nests one under shape_template, so one JSON shape serves
 * both capture replies and criteria. No property ignores nulls, so every key is written.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CameraDLL.Models
{
    // Template of the reference part. Each exemplar holds a contour
    // signature and the headline dimensions; the weights balance size,
    // form and proportion in the match score.
    public class ShapeExemplar
    {
        [JsonProperty("signature_mean_mm")]
        public double SignatureMeanMm { get; set; }

        [JsonProperty("signature")]
        public IList<double> Signature { get; set; } = new List<double>();

        [JsonProperty("long_mm")]
        public double LongMm { get; set; }

        [JsonProperty("short_mm")]
        public double ShortMm { get; set; }

        [JsonProperty("area_mm2")]
        public double AreaMm2 { get; set; }

        [JsonProperty("perimeter_mm")]
        public double PerimeterMm { get; set; }

        /// <summary>
        /// Aspect, Extent, Solidity and Circularity carry no unit suffix, unlike the mm fields
        /// above.
        /// </summary>
        [JsonProperty("aspect")]
        public double Aspect { get; set; }

        [JsonProperty("extent")]
        public double Extent { get; set; }

        [JsonProperty("solidity")]
        public double Solidity { get; set; }

        [JsonProperty("circularity")]
        public double Circularity { get; set; }

        [JsonProperty("offset_x_mm")]
        public double OffsetXMm { get; set; }

        [JsonProperty("offset_y_mm")]
        public double OffsetYMm { get; set; }
    }

    public class ShapeTemplate
    {
        [JsonProperty("version")]
        public int Version { get; set; } = 1;

        [JsonProperty("part_mode")]
        public string PartMode { get; set; } = "exemplars";

        [JsonProperty("scale_invariant")]
        public bool ScaleInvariant { get; set; } = false;

        [JsonProperty("allow_mirrored")]
        public bool AllowMirrored { get; set; } = false;

        [JsonProperty("sample_count")]
        public int SampleCount { get; set; } = 64;

        [JsonProperty("unit")]
        public string Unit { get; set; } = "mm";

        /// <summary>
        /// A threshold of 0.8 remains when the incoming JSON omits the key, because the initializer
        /// runs before deserialization sets the properties.
        /// </summary>
        [JsonProperty("score_threshold")]
        public double ScoreThreshold { get; set; } = 0.8;

        /// <summary>
        /// The default weights sum to 1.0 (0.15 + 0.55 + 0.30), with form weighted most. Changing
        /// one weight alone changes that total.
        /// </summary>
        [JsonProperty("weight_size")]
        public double WeightSize { get; set; } = 0.15;

        [JsonProperty("weight_form")]
        public double WeightForm { get; set; } = 0.55;

        [JsonProperty("weight_proportion")]
        public double WeightProportion { get; set; } = 0.30;

        /// <summary>
        /// Exemplars starts as an empty list, and ShapeCaptureResult.Succeeded treats an empty list
        /// as a failure.
        /// </summary>
        [JsonProperty("exemplars")]
        public IList<ShapeExemplar> Exemplars { get; set; } = new List<ShapeExemplar>();
    }
}
