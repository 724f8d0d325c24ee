using Svg;
using Svg.Pathing;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Anchor/bezier-handle editing for a selected path via SvgPathSegmentList.
/// Stores references to the list rather than a parsed segment array;
/// Undo/Redo swap the whole list at once.
/// </summary>
public sealed class PathDataOperation : ISvgWorkspaceOperation
{
    private readonly SvgPath _path;
    private readonly SvgPathSegmentList? _before;
    private readonly SvgPathSegmentList _after;

    public PathDataOperation(
        SvgPath path,
        SvgPathSegmentList? before,
        SvgPathSegmentList after)
    {
        _path = path;
        _before = before;
        _after = after;
    }

    public void Undo()
    {
        // Unlike the polygon points op, a null previous list is assigned as null rather than
        // replaced by an empty one.
        _path.PathData = _before;
    }

    public void Redo()
    {
        _path.PathData = _after;
    }
}
