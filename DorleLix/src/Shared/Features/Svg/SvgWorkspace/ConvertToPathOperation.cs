/*
 * Batches shape-to-path swaps into one undo step. Each entry goes through
 * ReplaceElementOperation.Swap, which does nothing if the element to remove is no longer under its
 * parent.
 */
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Undo/redo entry for converting a shape to a path node in-place.
/// </summary>
public sealed class ConvertToPathOperation : ISvgWorkspaceOperation
{
    public sealed record Entry(SvgGroup Parent, SvgElement Before, SvgPath After);

    public ConvertToPathOperation(IReadOnlyList<Entry> entries)
    {
        Entries = entries;
    }

    public IReadOnlyList<Entry> Entries { get; }

    public void Redo()
    {
        foreach (var entry in Entries)
            ReplaceElementOperation.Swap(entry.Parent, entry.Before, entry.After);
    }

    public void Undo()
    {
        // Reverse order unwinds later swaps before earlier ones.
        for (var i = Entries.Count - 1; i >= 0; i--)
            ReplaceElementOperation.Swap(Entries[i].Parent, Entries[i].After, Entries[i].Before);
    }
}
