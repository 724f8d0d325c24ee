namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

public enum SvgCanvasTool
{
    Select,
    ResizeProportional,
    ResizeFree,
    RotateFlip,
    RulerReference,
    TileCut
}

public static class SvgCanvasToolExtensions
{
    /// <summary>
    /// Select and ResizeProportional are the only tools that are not shape tools.
    /// </summary>
    public static bool IsShapeTool(this SvgCanvasTool tool) => tool is
        SvgCanvasTool.ResizeFree or
        SvgCanvasTool.RotateFlip or
        SvgCanvasTool.RulerReference or
        SvgCanvasTool.TileCut;
}
