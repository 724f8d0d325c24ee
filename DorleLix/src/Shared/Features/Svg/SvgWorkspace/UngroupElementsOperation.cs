using System;
using System.Collections.Generic;
using Svg;
using Svg.Transforms;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace
{
    /// <summary>
    /// Dissolves groups by moving each group's children into the group's parent, at the position the
    /// group held, and giving each child its ungrouped transform collection. Undo moves the children
    /// back into their original group with their in-group transforms and reinserts each group at its
    /// recorded document position.
    /// </summary>
    public sealed class UngroupElementsOperation : ISvgWorkspaceOperation
    {
        private readonly IReadOnlyList<GroupRecord> _groups;

        public UngroupElementsOperation(IReadOnlyList<GroupRecord> groups) => _groups = groups;

        public void Redo()
        {
            foreach (var record in _groups)
            {
                // the children take the group's current position; the recorded index is the fallback
                var position = record.Parent.Children.IndexOf(record.Group);
                if (position < 0) position = record.GroupIndex;

                // The group is removed first, so position now names the slot it vacated rather
                // than its own.
                record.Parent.Children.Remove(record.Group);
                foreach (var move in record.Children)
                {
                    record.Group.Children.Remove(move.Element);
                    // A missing ungrouped transform leaves the child with an empty collection, not
                    // its in-group transforms.
                    move.Element.Transforms = move.Ungrouped ?? new SvgTransformCollection();
                    // Children land in their original order at the slot the group held. A group at
                    // index 2 with three children puts them at 2, 3 and 4.
                    SvgWorkspaceChildren.Insert(record.Parent, position, move.Element);
                    position++;
                }
            }
        }

        public void Undo()
        {
            // rebuild in reverse order so the recorded group positions stay valid
            for (var i = _groups.Count - 1; i >= 0; i--)
            {
                var record = _groups[i];
                foreach (var move in record.Children)
                {
                    record.Parent.Children.Remove(move.Element);
                    move.Element.Transforms = move.InGroup ?? new SvgTransformCollection();
                    record.Group.Children.Add(move.Element);
                }

                // Children are moved back before the group returns, so the group is reinserted
                // whole at its recorded index.
                SvgWorkspaceChildren.Insert(record.Parent, record.GroupIndex, record.Group);
            }
        }

        public sealed record GroupRecord(SvgGroup Group, SvgGroup Parent, int GroupIndex, IReadOnlyList<ChildMove> Children);

        public sealed record ChildMove(SvgElement Element, SvgTransformCollection? InGroup, SvgTransformCollection? Ungrouped);
    }

    internal static class SvgWorkspaceChildren
    {
        public static void Insert(SvgElement parent, int index, SvgElement element)
        {
            // A negative or past-the-end index appends instead of throwing.
            if (index < 0 || index >= parent.Children.Count)
                parent.Children.Add(element);
            else
                parent.Children.Insert(index, element);
        }
    }
}
