using Svg;
using Svg.Pathing;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Undoable replacement of a path's segment list; Undo/Redo swap the whole
/// list via the typed PathData property.
/// </summary>
public sealed class PolygonPathDataOperation : ISvgWorkspaceOperation
{
    private readonly SvgPath _path;
    private readonly SvgPathSegmentList _before;
    private readonly SvgPathSegmentList _after;

    public PolygonPathDataOperation(SvgPath path, SvgPathSegmentList before, SvgPathSegmentList after)
    {
        _path = path;
        _before = before;
        _after = after;
    }

    public void Undo()
    {
        // The stored list is assigned itself, not a copy, so later mutation of that list changes
        // what Undo restores.
        _path.PathData = _before;
    }

    public void Redo()
    {
        _path.PathData = _after;
    }
}
