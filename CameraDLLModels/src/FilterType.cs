/*
 * Names each image filter kind and, through StringEnumConverter, reads and writes it as its
 * EnumMember string, so GaussianBlur appears in JSON as "gaussian_blur" rather than as a number.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CameraDLL.Models;
[JsonConverter(typeof(StringEnumConverter))]
public enum FilterType
{
    [EnumMember(Value = "canny")] Canny,
    [EnumMember(Value = "sobel")] Sobel,
    [EnumMember(Value = "color_threshold")] ColorThreshold,
    [EnumMember(Value = "hsv_threshold")] HsvThreshold,
    [EnumMember(Value = "dilate")] Dilate,
    [EnumMember(Value = "erode")] Erode,
    [EnumMember(Value = "blur")] Blur,
    [EnumMember(Value = "gaussian_blur")] GaussianBlur,
    [EnumMember(Value = "gray_scale")] GrayScale,
    [EnumMember(Value = "brightness_contrast")] BrightnessContrast
}
