/*
 * Holds one parsed toolpath point: its modes, X and Y position, tokI, tokJ, tokG and intensity,
 * plus a LayerId. GCodeVectorPreview treats each pair of consecutive points as a segment whose
 * mode and layer come from the later point.
 */
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;

namespace DorleLix.Modules.Shared.Features.Gcode;

public class PreviewLine
{
    public GcodeTravelMode travelMode { get; set; }
    public GcodeMode mode { get; set; }
    public float posX { get; set; }
    public float posY { get; set; }
    public float tokI { get; set; }
    public float tokJ { get; set; }
    public GcodeLineMode tokG { get; set; }
    public float intensity { get; set; }

    /// <summary>
    /// An empty LayerId keeps a point out of the preview's layer list.
    /// </summary>
    public string LayerId { get; set; } = string.Empty;

    public PreviewLine(
        GcodeTravelMode travelMode,
        GcodeMode mode,
        float posX,
        float posY,
        float tokI,
        float tokJ,
        GcodeLineMode tokG,
        float intensity,
        string layerId = ""
    )
    {
        this.travelMode = travelMode;
        this.mode = mode;
        this.posX = posX;
        this.posY = posY;
        this.tokI = tokI;
        this.tokJ = tokJ;
        this.tokG = tokG;
        this.intensity = intensity;
        this.LayerId = layerId;
    }
}
