/*
 * Moves elements from their old parent groups to new ones and swaps in each element's transform
 * snapshot. Undo reverses the move by reinserting each element at its recorded old index.
 */
using Svg;
using Svg.Transforms;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

public sealed class ReparentElementsOperation(
    IReadOnlyList<ReparentElementsOperation.Entry> entries)
    : ISvgWorkspaceOperation
{
    public void Redo()
    {
        foreach (Entry entry in entries)
        {
            entry.OldParent.Children.Remove(entry.Element);
            entry.Element.Transforms = entry.NewTransforms ?? new SvgTransformCollection();
            // Elements are appended to the new parent in list order, because no target index is
            // kept.
            entry.NewParent.Children.Add(entry.Element);
        }
    }

    public void Undo()
    {
        // Sorting by old index restores lower positions first, so later indices count the siblings
        // already back.
        foreach (Entry entry in entries.OrderBy(e => e.OldIndex))
        {
            entry.NewParent.Children.Remove(entry.Element);
            entry.Element.Transforms = entry.OldTransforms ?? new SvgTransformCollection();
            SvgWorkspaceChildren.Insert(entry.OldParent, entry.OldIndex, entry.Element);
        }
    }

    public sealed record Entry(
        SvgElement Element,
        SvgGroup OldParent, int OldIndex, SvgTransformCollection? OldTransforms,
        SvgGroup NewParent, SvgTransformCollection? NewTransforms);
}
