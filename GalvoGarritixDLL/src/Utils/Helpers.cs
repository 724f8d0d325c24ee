/*
 * Pulls the structured "detail" part out of a JSON error body.
 */
using GalvoGarritixDLL.Models;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace GalvoGarritixDLL.Utils
{
    public class Helpers
    {
        public static ApiErrorDetail? TryGetDetail(string json)
        {
            try
            {
                var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                // The detail value is serialized again and parsed as ApiErrorDetail; malformed
                // JSON gives an empty detail, while a missing key or a JSON null body returns
                // null.
                if (dict != null && dict.TryGetValue("detail", out var detail))
                {
                    return JsonConvert.DeserializeObject<ApiErrorDetail>(JsonConvert.SerializeObject(detail));
                }
            }
            catch { return new ApiErrorDetail(); }
            return null;
        }
    }
}
