/*
 * Over-the-air firmware request: the file path and the chunk size, which defaults to 244 when not
 * set.
 */
using Newtonsoft.Json;

namespace GalvoGarritixDLL.Models
{
    public class FirmwareOtaRequest
    {
        [JsonProperty("filePath")]
        public string FilePath { get; set; } = string.Empty;

        [JsonProperty("chunk_size")]
        public int ChunkSize { get; set; } = 244;
    }
}
