/*
 * Request and reply for a brush hit test. The payload carries stroke points, a radius that
 * defaults to 8.0 and the mode "brush". The result lists hits, each with an index, an optional
 * unique id and a sample count, plus counts of mapped and dropped points.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CameraDLL.Models
{
    // Brush-driven shape picking. The brush stroke points are sent and the
    // indices of the edges hit within `radius_px` come back.
    public class ShapeHitTestPayload
    {
        /// <summary>
        /// Lists start empty rather than null, so callers can add to them without a null check, and
        /// an unfilled payload serializes as an empty array.
        /// </summary>
        [JsonProperty("points")]
        public IList<PointCoordinates> Points { get; set; } = new List<PointCoordinates>();

        [JsonProperty("radius_px")]
        public double RadiusPx { get; set; } = 8.0;

        [JsonProperty("mode")]
        public string Mode { get; set; } = "brush";
    }

    public class ShapeHit
    {
        [JsonProperty("index")]
        public int Index { get; set; }

        [JsonProperty("unique_id")]
        public int? UniqueId { get; set; }

        [JsonProperty("samples")]
        public int Samples { get; set; }
    }

    public class ShapeHitTestResult
    {
        [JsonProperty("hits")]
        public IList<ShapeHit> Hits { get; set; } = new List<ShapeHit>();

        [JsonProperty("mapped_points")]
        public int MappedPoints { get; set; }

        [JsonProperty("dropped_points")]
        public int DroppedPoints { get; set; }
    }
}
