/*
 * Holds one SVG module's id, name, original client file path, temp directory, G-code preview and
 * canvas and original X/Y offsets. GcodePreview starts as null! and must be set before it is read.
 */
#nullable enable
using DorleLix.Modules.Shared.Features.Gcode;

namespace DorleLix.Modules.Shared.Features.Svg;

public class SvgModuleData
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Caminho do SVG ORIGINAL do cliente.
    /// </summary>
    public string OriginalSvgPath { get; set; } = string.Empty;
    public string TempRootDirectory { get; set; } = string.Empty;
    public GCodePreview GcodePreview { get; set; } = null!;
    public double CanvasOffsetX { get; set; }
    public double CanvasOffsetY { get; set; }
    public double OriginalOffsetX { get; set; }
    public double OriginalOffsetY { get; set; }
}
