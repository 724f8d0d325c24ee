/*
 * Wraps a sequence of IFilter entries under the "filters" key; the key is omitted entirely when
 * the sequence is null.
 */
using CameraDLL.Models.Filters;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CameraDLL.Models
{
    public class FiltersSettings
    {
        [JsonProperty("filters", NullValueHandling = NullValueHandling.Ignore)]
        public IEnumerable<IFilter> Filters { get; set; }
    }
}
