using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Vertex editing for polygon elements. Undo/Redo swap point collection
/// references via the typed Points property; a missing previous collection
/// is restored as an empty one.
/// </summary>
public sealed class PolygonPointsOperation : ISvgWorkspaceOperation
{
    private readonly SvgPolygon _polygon;
    private readonly SvgPointCollection? _before;
    private readonly SvgPointCollection _after;

    public PolygonPointsOperation(
        SvgPolygon polygon,
        SvgPointCollection? before,
        SvgPointCollection after)
    {
        _polygon = polygon;
        _before = before;
        _after = after;
    }

    public void Undo()
    {
        // A null previous collection becomes a new empty collection on every Undo, so repeated
        // undos never share one instance.
        _polygon.Points = _before ?? new SvgPointCollection();
    }

    public void Redo()
    {
        // The same collection reference is assigned on every Redo.
        _polygon.Points = _after;
    }
}
