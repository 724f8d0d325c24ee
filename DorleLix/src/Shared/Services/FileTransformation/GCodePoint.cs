/*
 * Holds one position read from G-code: X, the vertical-axis value and the S word.
 */
namespace DorleLix.Modules.Shared.Services.FileTransformation;

public class GCodePoint
{
    public float X { get; set; }
    public float Y { get; set; }
    public float S { get; set; }
}
