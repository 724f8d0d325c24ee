/*
 * Describes one detected object as read from or written to JSON: identifiers, centroid, angle,
 * area and bounding-box points, followed by optional template-match results and shape scores.
 * Every property is nullable and marked NullValueHandling.Ignore. Absent values therefore stay
 * null when read and are left out when written. A consumer has to null-check each field and must
 * not read a missing value as zero.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CameraDLL.Models
{
    public class DetectedObject
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public int? Id { get; set; }

        /// <summary>
        /// UniqueId is a separate nullable int from Id, so either one can be present without the
        /// other.
        /// </summary>
        [JsonProperty("unique_id", NullValueHandling = NullValueHandling.Ignore)]
        public int? UniqueId { get; set; }

        [JsonProperty("centroid", NullValueHandling = NullValueHandling.Ignore)]
        public PointCoordinates Centroid { get; set; }

        [JsonProperty("angle", NullValueHandling = NullValueHandling.Ignore)]
        public float? Angle { get; set; }

        [JsonProperty("area", NullValueHandling = NullValueHandling.Ignore)]
        public float? Area { get; set; }

        /// <summary>
        /// Declared as IEnumerable, so it offers no count or indexer until it is materialized.
        /// </summary>
        [JsonProperty("bounding_box", NullValueHandling = NullValueHandling.Ignore)]
        public IEnumerable<PointCoordinates> BoundingBox { get; set; }

        // Template-criteria result. Only populated when enabled in settings.
        [JsonProperty("template_match", NullValueHandling = NullValueHandling.Ignore)]
        public bool? TemplateMatch { get; set; }

        [JsonProperty("template_similarity", NullValueHandling = NullValueHandling.Ignore)]
        public float? TemplateSimilarity { get; set; }

        [JsonProperty("is_moving", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsMoving { get; set; }

        /// <summary>
        /// The circle, rectangle and triangle scores are three independent nullable floats.
        /// </summary>
        [JsonProperty("shape_circle", NullValueHandling = NullValueHandling.Ignore)]
        public float? ShapeCircle { get; set; }

        [JsonProperty("shape_rectangle", NullValueHandling = NullValueHandling.Ignore)]
        public float? ShapeRectangle { get; set; }

        [JsonProperty("shape_triangle", NullValueHandling = NullValueHandling.Ignore)]
        public float? ShapeTriangle { get; set; }

        /// <summary>
        /// The overall shape-template score comes first, then its size, form and proportion parts;
        /// these names match the three weights in ShapeTemplate.
        /// </summary>
        [JsonProperty("shape_template_score", NullValueHandling = NullValueHandling.Ignore)]
        public float? ShapeTemplateScore { get; set; }

        [JsonProperty("shape_template_size_score", NullValueHandling = NullValueHandling.Ignore)]
        public float? ShapeTemplateSizeScore { get; set; }

        [JsonProperty("shape_template_form_score", NullValueHandling = NullValueHandling.Ignore)]
        public float? ShapeTemplateFormScore { get; set; }

        [JsonProperty("shape_template_proportion_score", NullValueHandling = NullValueHandling.Ignore)]
        public float? ShapeTemplateProportionScore { get; set; }

        /// <summary>
        /// Index is int?, so an object without this result reads as null rather than as index 0.
        /// </summary>
        [JsonProperty("shape_template_index", NullValueHandling = NullValueHandling.Ignore)]
        public int? ShapeTemplateIndex { get; set; }

        [JsonProperty("shape_template_worst_angle_deg", NullValueHandling = NullValueHandling.Ignore)]
        public float? ShapeTemplateWorstAngleDeg { get; set; }

        /// <summary>
        /// The worst and reject values are free strings, not enums, so any text passes through
        /// unchanged.
        /// </summary>
        [JsonProperty("shape_template_worst", NullValueHandling = NullValueHandling.Ignore)]
        public string ShapeTemplateWorst { get; set; }

        [JsonProperty("shape_template_reject", NullValueHandling = NullValueHandling.Ignore)]
        public string ShapeTemplateReject { get; set; }

    }
}
