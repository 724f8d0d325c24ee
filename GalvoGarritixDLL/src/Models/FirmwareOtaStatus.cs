/*
 * Progress of a firmware transfer: bytes sent out of the total, a percentage, elapsed seconds, the
 * current stage and an error text that defaults to empty rather than null.
 */
using Newtonsoft.Json;

namespace GalvoGarritixDLL.Models
{
    public class FirmwareOtaStatus
    {
        [JsonProperty("bytes_sent")]
        public long BytesSent { get; set; }

        [JsonProperty("total_bytes")]
        public long TotalBytes { get; set; }

        [JsonProperty("percent")]
        public double Percent { get; set; }

        [JsonProperty("elapsed_seconds")]
        public double ElapsedSeconds { get; set; }

        [JsonProperty("stage")]
        public string Stage { get; set; } = string.Empty;

        [JsonProperty("error")]
        public string Error { get; set; } = string.Empty;
    }
}
