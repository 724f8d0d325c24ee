/*
 * Carries one optional memory figure in MB under "memory_mb", omitted when null.
 */
using Newtonsoft.Json;

namespace CameraDLL.Models
{
    public class Status
    {
        [JsonProperty("memory_mb", NullValueHandling = NullValueHandling.Ignore)]
        public float? MemoryMB { get; set; }
    }
}
