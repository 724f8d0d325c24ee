/*
 * Records elements added under parent groups so undo detaches each from its parent and redo
 * appends each one again.
 */
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

public sealed class AddElementsOperation(
    IReadOnlyList<AddElementsOperation.Entry> entries)
    : ISvgWorkspaceOperation
{
    public void Undo()
    {
        foreach (Entry entry in entries)
            entry.Parent.Children.Remove(entry.Element);
    }

    public void Redo()
    {
        // Redo appends at the end of the parent's children, since no index is stored.
        foreach (Entry entry in entries)
            entry.Parent.Children.Add(entry.Element);
    }

    public sealed record Entry(SvgGroup Parent, SvgElement Element);
}
