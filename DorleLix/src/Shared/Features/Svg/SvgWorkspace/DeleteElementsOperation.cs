/*
 * Records elements deleted from parent groups along with each one's former child index. Undo
 * reinserts them at those positions, and redo removes them again.
 */
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

public sealed class DeleteElementsOperation(
    IReadOnlyList<DeleteElementsOperation.Entry> entries)
    : ISvgWorkspaceOperation
{
    public void Undo()
    {
        // Restore entries in ascending index order so sibling positions are preserved.
        foreach (Entry entry in entries.OrderBy(e => e.Index))
        {
            // If a recorded index is beyond the parent's current child count, the element is
            // appended instead of inserted.
            if (entry.Index < entry.Parent.Children.Count)
                entry.Parent.Children.Insert(entry.Index, entry.Element);
            else
                entry.Parent.Children.Add(entry.Element);
        }
    }

    public void Redo()
    {
        foreach (Entry entry in entries)
            entry.Parent.Children.Remove(entry.Element);
    }

    public sealed record Entry(SvgGroup Parent, SvgElement Element, int Index);
}
