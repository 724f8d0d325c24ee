using System;
using System.Collections.Generic;
using System.Linq;
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Atomic "delete N + insert one" op for multi-selection edits. Each removed
/// element is recorded with its parent and original index. Redo strips the
/// removed elements and inserts the added element; Undo removes the added
/// element and reinserts each removed one at its original index, in
/// ascending index order.
/// </summary>
public sealed class ReplaceElementsOperation : ISvgWorkspaceOperation
{
    private readonly IReadOnlyList<Entry> _removed;
    private readonly SvgGroup _insertParent;
    private readonly int _insertIndex;
    private readonly SvgElement _added;

    /// <summary>
    /// The inserted element.
    /// </summary>
    public SvgElement Added => _added;

    public ReplaceElementsOperation(
        IReadOnlyList<Entry> removed,
        SvgGroup insertParent,
        int insertIndex,
        SvgElement added)
    {
        _removed = removed;
        _insertParent = insertParent;
        _insertIndex = insertIndex;
        _added = added;
    }

    public void Redo()
    {
        foreach (var entry in _removed)
        {
            // Removal goes by element, not by stored index, so the order of entries does not
            // matter here.
            entry.Parent.Children.Remove(entry.Element);
        }

        // Removed siblings below the insert index shift the slot down.
        var removedAbove = _removed.Count(e =>
            ReferenceEquals(e.Parent, _insertParent) && e.Index < _insertIndex);
        // Example: with insert index 5 and removed siblings at 1 and 3 in the same parent, the
        // added element goes to 3.
        SvgWorkspaceChildren.Insert(_insertParent, _insertIndex - removedAbove, _added);
    }

    public void Undo()
    {
        // The added element comes out first so that the stored indices refer to the children as
        // they were before Redo.
        _insertParent.Children.Remove(_added);
        // Ascending order means lower siblings are already back when each higher index is used, so
        // indices 1 and 3 land at 1 and 3 again.
        foreach (var entry in _removed.OrderBy(e => e.Index))
        {
            SvgWorkspaceChildren.Insert(entry.Parent, entry.Index, entry.Element);
        }
    }

    public sealed record Entry(SvgGroup Parent, SvgElement Element, int Index);
}
