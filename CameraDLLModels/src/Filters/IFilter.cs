/*
 * Common contract for filters, whose JSON is read through FilterConverter by type.
 */
using Newtonsoft.Json;
namespace CameraDLL.Models.Filters;
[JsonConverter(typeof(FilterConverter))]
public interface IFilter
{
    FilterType Type { get; set; }
}
