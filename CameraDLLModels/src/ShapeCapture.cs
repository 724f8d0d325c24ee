/*
 * Capture request that names objects by unique id and by index. Its scale, mirror and sample-count
 * options default to the same values as ShapeTemplate.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CameraDLL.Models
{
    // Shape-template capture. The reply is a populated ShapeTemplate
    // (parameters plus exemplars) with an optional error.

    public class ShapeCapturePayload
    {
        [JsonProperty("unique_ids")]
        public IList<int> UniqueIds { get; set; } = new List<int>();

        [JsonProperty("indices")]
        public IList<int> Indices { get; set; } = new List<int>();

        [JsonProperty("scale_invariant")]
        public bool ScaleInvariant { get; set; } = false;

        [JsonProperty("allow_mirrored")]
        public bool AllowMirrored { get; set; } = false;

        [JsonProperty("sample_count")]
        public int SampleCount { get; set; } = 64;
    }

    public class ShapeCaptureResult : ShapeTemplate
    {
        [JsonProperty("error")]
        public string Error { get; set; }

        /// <summary>
        /// Succeeded needs Error to be null or empty and at least one exemplar. For example, a null
        /// Error with zero exemplars yields false. JsonIgnore keeps this property out of the JSON.
        /// </summary>
        [JsonIgnore]
        public bool Succeeded => string.IsNullOrEmpty(Error) && Exemplars != null && Exemplars.Count > 0;
    }
}
