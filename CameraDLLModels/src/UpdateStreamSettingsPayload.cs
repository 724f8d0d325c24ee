/*
 * Pairs a StreamType with the StreamSettings to apply. Both keys are always written, even when
 * Settings is null.
 */
using Newtonsoft.Json;

namespace CameraDLL.Models
{
    public class UpdateStreamSettingsPayload
    {
        [JsonProperty("stream_type")]
        public StreamType StreamType { get; set; }

        [JsonProperty("settings")]
        public StreamSettings Settings { get; set; }
    }
}
