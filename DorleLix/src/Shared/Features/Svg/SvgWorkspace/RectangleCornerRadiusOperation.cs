/*
 * Keeps a rectangle's rx/ry from before and after an edit, and writes one pair or the other onto
 * the same rectangle instance. Constructing the operation changes nothing, so the caller applies
 * the edit itself.
 */
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Sets rx/ry corner radius on an SVG rectangle for undo/redo.
/// </summary>
public sealed class RectangleCornerRadiusOperation : ISvgWorkspaceOperation
{
    private readonly SvgRectangle _rect;
    private readonly SvgUnit _beforeRx;
    private readonly SvgUnit _beforeRy;
    private readonly SvgUnit _afterRx;
    private readonly SvgUnit _afterRy;

    /// <summary>
    /// Arguments are positional: the before x/y pair comes first, then the after x/y pair.
    /// </summary>
    public RectangleCornerRadiusOperation(SvgRectangle rect, SvgUnit beforeX, SvgUnit beforeY, SvgUnit afterX, SvgUnit afterY)
    {
        _rect = rect;
        _beforeRx = beforeX;
        _beforeRy = beforeY;
        _afterRx = afterX;
        _afterRy = afterY;
    }

    public void Undo()
    {
        _rect.CornerRadiusX = _beforeRx;
        _rect.CornerRadiusY = _beforeRy;
    }

    public void Redo()
    {
        _rect.CornerRadiusX = _afterRx;
        _rect.CornerRadiusY = _afterRy;
    }
}
