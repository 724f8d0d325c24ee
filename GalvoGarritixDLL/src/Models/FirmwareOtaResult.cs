/*
 * Summary after a firmware transfer: firmware size, chunk size, number of chunks sent, elapsed
 * seconds and the CRC-32 kept as text.
 */
using Newtonsoft.Json;

namespace GalvoGarritixDLL.Models
{
    public class FirmwareOtaResult
    {
        [JsonProperty("firmware_size")]
        public long FirmwareSize { get; set; }

        [JsonProperty("chunk_size")]
        public int ChunkSize { get; set; }

        [JsonProperty("chunks_sent")]
        public int ChunksSent { get; set; }

        [JsonProperty("elapsed_seconds")]
        public double ElapsedSeconds { get; set; }

        [JsonProperty("crc32")]
        public string Crc32 { get; set; } = string.Empty;
    }
}
