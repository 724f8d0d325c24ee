/*
 * Swaps one child of an SVG group for another at the same index, so sibling order survives undo
 * and redo. ConvertToPathOperation reuses the static Swap.
 */
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Replaces one SVG child node with another in-place (same index).
/// Used for convert-to-path and shape-to-path editing undo.
/// </summary>
public sealed class ReplaceElementOperation : ISvgWorkspaceOperation
{
    private readonly SvgGroup _parent;
    private readonly SvgElement _before;
    private readonly SvgElement _after;

    public ReplaceElementOperation(SvgGroup parent, SvgElement before, SvgElement after)
    {
        _parent = parent;
        _before = before;
        _after = after;
    }

    public void Undo() => Swap(_after, _before);

    public void Redo() => Swap(_before, _after);

    public static void Swap(SvgGroup parent, SvgElement from, SvgElement to)
    {
        var i = parent.Children.IndexOf(from);
        // A missing element makes the swap a no-op, so a stale or repeated call leaves the tree
        // unchanged.
        if (i < 0)
            return;

        parent.Children.RemoveAt(i);
        // Example: with three children, removing index 2 leaves Count 2, so the new node is
        // appended.
        if (i < parent.Children.Count)
            parent.Children.Insert(i, to);
        else
            parent.Children.Add(to);
    }

    private void Swap(SvgElement from, SvgElement to) => Swap(_parent, from, to);
}
