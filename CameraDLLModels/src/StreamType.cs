/*
 * Stream kinds serialized as their lowercase EnumMember strings, for example Calibrated as
 * "calibrated".
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
namespace CameraDLL.Models;
[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum StreamType
{
    [EnumMember(Value = "raw")] Raw,
    [EnumMember(Value = "calibrated")] Calibrated,
    [EnumMember(Value = "filtered")] Filtered,
    [EnumMember(Value = "detection")] Detection
}
