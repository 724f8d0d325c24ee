/*
 * Wraps elements in a new group and unwraps them on undo. Redo first places the group in its
 * parent at the recorded index. It then moves each element out of its old parent into the group
 * and applies its new transforms. Undo removes the group, then puts each element back in its old
 * parent at its old index with its old transforms.
 */
using Svg;
using Svg.Transforms;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

public sealed class GroupElementsOperation(
    SvgGroup group,
    SvgGroup groupParent,
    int groupIndex,
    IReadOnlyList<GroupElementsOperation.Entry> entries)
    : ISvgWorkspaceOperation
{
    public SvgGroup Group { get; } = group;

    public void Redo()
    {
        SvgWorkspaceChildren.Insert(groupParent, groupIndex, Group); // position group in its parent
        foreach (Entry entry in entries)
        {
            entry.OldParent.Children.Remove(entry.Element);
            // A null transform snapshot becomes an empty collection, which clears whatever
            // transforms the element had.
            entry.Element.Transforms = entry.NewTransforms ?? new SvgTransformCollection();
            Group.Children.Add(entry.Element);
        }
    }

    public void Undo()
    {
        groupParent.Children.Remove(Group); // remove group from its parent
        // Ascending old index order restores lower positions first, so each recorded index lines
        // up with the siblings already back in place.
        foreach (Entry entry in entries.OrderBy(e => e.OldIndex))
        {
            Group.Children.Remove(entry.Element);
            entry.Element.Transforms = entry.OldTransforms ?? new SvgTransformCollection();
            SvgWorkspaceChildren.Insert(entry.OldParent, entry.OldIndex, entry.Element);
        }
    }

    public sealed record Entry(
        SvgElement Element,
        SvgGroup OldParent, int OldIndex, SvgTransformCollection? OldTransforms,
        SvgTransformCollection? NewTransforms);
}
