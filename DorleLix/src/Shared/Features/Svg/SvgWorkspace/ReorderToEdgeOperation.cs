using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

public sealed class ReorderToEdgeOperation(
    IReadOnlyList<ReorderToEdgeOperation.Entry> entries,
    bool toBack)
    : ISvgWorkspaceOperation
{
    public void Undo()
    {
        // Restore entries in ascending old index order so sibling positions are preserved.
        foreach (Entry entry in entries.OrderBy(e => e.OldIndex))
        {
            // Removing first makes the old index count siblings without this element.
            entry.Parent.Children.Remove(entry.Element);
            SvgWorkspaceChildren.Insert(entry.Parent, entry.OldIndex, entry.Element);
        }
    }

    public void Redo()
    {
        foreach (Entry entry in entries)
        {
            entry.Parent.Children.Remove(entry.Element);
            // Count is taken after removal. With toBack every entry goes to index 0, so the last
            // entry ends up first.
            int index = toBack ? 0 : entry.Parent.Children.Count;
            SvgWorkspaceChildren.Insert(entry.Parent, index, entry.Element);
        }
    }

    public sealed record Entry(SvgGroup Parent, SvgElement Element, int OldIndex);
}
