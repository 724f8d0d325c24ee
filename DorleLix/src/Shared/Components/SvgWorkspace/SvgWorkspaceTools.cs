namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

public static class SvgCanvasToolExtensions
{
    /// <summary>
    /// Only the tools that draw a new shape by dragging are shape tools (Select, Pan, Text and
    /// EditNodes are not).
    /// </summary>
    public static bool IsShapeTool(this SvgCanvasTool tool) => tool is
        SvgCanvasTool.Rectangle or
        SvgCanvasTool.Ellipse or
        SvgCanvasTool.Line or
        SvgCanvasTool.Polygon;
}
