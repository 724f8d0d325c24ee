/*
 * Undoable edits to SVG text elements, each restoring a recorded state on Undo and a target state
 * on Redo. Font edits hold before and after snapshots of four font properties for each element,
 * content edits swap the whole text string, and line edits switch a text container between bare
 * text and a set of tspan children.
 */
using System.Collections.Generic;
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace
{
    /// <summary>
    /// Batched font-property changes (size, weight, slant, family) on one or more text elements.
    /// </summary>
    public sealed class TextStyleOperation : ISvgWorkspaceOperation
    {
        private readonly IReadOnlyList<Entry> _entries;

        public TextStyleOperation(IReadOnlyList<Entry> entries) => _entries = entries;

        public void Undo()
        {
            // Each entry gets its Before snapshot back, and Redo applies After in the same way, so
            // one operation covers every element in a batched change.
            foreach (var entry in _entries) entry.Before.Apply(entry.Element);
        }

        public void Redo()
        {
            foreach (var entry in _entries) entry.After.Apply(entry.Element);
        }

        public sealed record Snapshot(SvgUnit FontSize, SvgFontWeight FontWeight, SvgFontStyle FontStyle, string FontFamily)
        {
            /// <summary>
            /// Capture reads size, weight, slant and family from the element, and Apply writes the
            /// same four properties back.
            /// </summary>
            public static Snapshot Capture(SvgTextBase element) => new(
                element.FontSize, element.FontWeight, element.FontStyle, element.FontFamily);

            public void Apply(SvgTextBase element)
            {
                element.FontSize = FontSize;
                element.FontWeight = FontWeight;
                element.FontStyle = FontStyle;
                element.FontFamily = FontFamily;
            }
        }

        public sealed record Entry(SvgTextBase Element, Snapshot Before, Snapshot After);
    }

    /// <summary>
    /// A single text element's content change (character editing).
    /// </summary>
    public sealed class TextContentOperation : ISvgWorkspaceOperation
    {
        private readonly SvgTextBase _element;
        private readonly string _before;
        private readonly string _after;

        public TextContentOperation(SvgTextBase element, string before, string after) => (_element, _before, _after) = (element, before, after);

        /// <summary>
        /// The whole text string is replaced, so one operation covers any amount of character
        /// editing.
        /// </summary>
        public void Undo() => _element.Text = _before;
        public void Redo() => _element.Text = _after;
    }

    /// <summary>
    /// Plain ↔ tspan-based line structure of a text container.
    /// </summary>
    public sealed class TextLinesOperation : ISvgWorkspaceOperation
    {
        /// <summary>
        /// A line snapshot: BareText is set for single-line/plain text; otherwise the content is the
        /// TspanChildren.
        /// </summary>
        public sealed record State(string? BareText, IReadOnlyList<SvgElement> TspanChildren);

        private readonly SvgText _container;
        private readonly State _before;
        private readonly State _after;

        public TextLinesOperation(SvgText container, State before, State after) => (_container, _before, _after) = (container, before, after);

        /// <summary>
        /// Undo passes _after as the from-state, so the tspans that Redo added are detached before
        /// the before-state is rebuilt.
        /// </summary>
        public void Undo() => Apply(_after, _before);
        public void Redo() => Apply(_before, _after);

        private void Apply(State from, State to)
        {
            // Only tspans listed in the from-state are removed; any other children stay in the
            // container.
            foreach (var child in from.TspanChildren) _container.Children.Remove(child);

            if (to.BareText is { } bare)
            {
                _container.Text = bare;
            }
            else
            {
                // Content and Nodes are cleared so bare text left from a plain from-state does not
                // remain beside the added lines; with no bare text and no tspans, the container
                // ends up empty.
                _container.Content = null;
                _container.Nodes.Clear();
                foreach (var child in to.TspanChildren) _container.Children.Add(child);
            }
        }
    }
}
