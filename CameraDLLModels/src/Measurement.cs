/*
 * Pairs one value of type T expressed in px with the same value in mm.
 */
using Newtonsoft.Json;

namespace CameraDLL.Models
{
    public class Measurement<T>
    {
        [JsonProperty("px")]
        public T Px { get; set; }

        [JsonProperty("mm")]
        public T Mm { get; set; }
    }
}
