using System.Collections.Generic;
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Undoable whole-element Fill edits, one entry per selected element. The
/// entry holds both paint references, so undo restores the exact previous
/// paint object.
/// </summary>
public sealed class FillStyleOperation : ISvgWorkspaceOperation
{
    /// <summary>
    /// The list is held, not copied, so later changes to the caller's list change what Undo and
    /// Redo apply.
    /// </summary>
    private readonly IReadOnlyList<Entry> _entries;

    public FillStyleOperation(IReadOnlyList<Entry> entries)
    {
        _entries = entries;
    }

    public void Undo()
    {
        // If an element appears twice, the last entry in list order wins.
        foreach (var (element, before, _) in _entries)
        {
            element.Fill = before;
        }
    }

    public void Redo()
    {
        foreach (var (element, _, after) in _entries)
        {
            element.Fill = after;
        }
    }

    public sealed record Entry(
        SvgElement Element,
        SvgPaintServer Before,
        SvgPaintServer After);
}
