/*
 * Carries one file path, serialized as "file_path" and left out of the JSON when null.
 */
using Newtonsoft.Json;

namespace CameraDLL.Models
{
    public class CalibrationFile
    {
        [JsonProperty("file_path", NullValueHandling = NullValueHandling.Ignore)]
        public string FilePath { get; set; }
    }
}
