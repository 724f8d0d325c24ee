using GalvoGarritixDLL.Utils.Enums;
using Newtonsoft.Json;

namespace GalvoGarritixDLL.Models
{
    /// <summary>
    /// All three fields are left out when null. HatchingType is written in HatchingTypeEnum's JSON
    /// form, so renaming or reordering that enum's members can change what is sent.
    /// </summary>
    public class HatchingParameters
    {
        /// <summary> If true, fill the SVG with hatching </summary>
        [JsonProperty("use_hatching", NullValueHandling = NullValueHandling.Ignore)]
        public bool? UseHatching { get; set; }

        /// <summary> Classic or Concentric. Concentric recursivelly groups all the boundary polygons and applies hatching in the insides. </summary>
        [JsonProperty("hatching_type", NullValueHandling = NullValueHandling.Ignore)]
        public HatchingTypeEnum? HatchingType { get; set; }

        /// <summary> Line spacing [mm] </summary>
        [JsonProperty("line_spacing", NullValueHandling = NullValueHandling.Ignore)]
        public float? LineSpacing { get; set; }
    }
}
