/*
 * Reverts and reapplies stroke edits on a batch of elements, writing paint and width together for
 * each entry so an undo step never leaves one without the other.
 */
using System.Collections.Generic;
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Stroke edits (Stroke + StrokeWidth). Undo/Redo assign both the paint and
/// the width.
/// </summary>
public sealed class StrokeStyleOperation : ISvgWorkspaceOperation
{
    private readonly IReadOnlyList<Entry> _entries;

    public StrokeStyleOperation(IReadOnlyList<Entry> entries)
    {
        _entries = entries;
    }

    public void Undo()
    {
        foreach (var entry in _entries)
        {
            entry.Element.Stroke = entry.Before;
            entry.Element.StrokeWidth = entry.BeforeWidth;
        }
    }

    public void Redo()
    {
        foreach (var entry in _entries)
        {
            entry.Element.Stroke = entry.After;
            entry.Element.StrokeWidth = entry.AfterWidth;
        }
    }

    /// <summary>
    /// Before and After hold paint references and BeforeWidth and AfterWidth hold widths; each pair
    /// is applied as a unit by Undo or Redo.
    /// </summary>
    public sealed record Entry(
        SvgElement Element,
        SvgPaintServer Before,
        SvgPaintServer After,
        SvgUnit BeforeWidth,
        SvgUnit AfterWidth);
}
