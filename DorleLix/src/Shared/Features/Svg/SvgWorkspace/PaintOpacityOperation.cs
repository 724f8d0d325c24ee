/*
 * Records fill- or stroke-opacity values for a batch of elements so they can be reverted and
 * reapplied. Undo and Redo share one Apply loop that writes each entry's Before or After value to
 * the channel chosen at construction.
 */
using System;
using System.Collections.Generic;
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Undoable per-element fill-opacity / stroke-opacity edit. One channel per
/// op: the constructor's flag picks stroke or fill opacity.
/// </summary>
public sealed class PaintOpacityOperation : ISvgWorkspaceOperation
{
    private readonly IReadOnlyList<Entry> _entries;
    private readonly bool _stroke;

    public PaintOpacityOperation(IReadOnlyList<Entry> entries, bool stroke)
    {
        _entries = entries;
        _stroke = stroke;
    }

    public void Undo() => Apply(entry => entry.Before);

    public void Redo() => Apply(entry => entry.After);

    private void Apply(Func<Entry, float> pick)
    {
        foreach (var entry in _entries)
        {
            // _stroke is fixed for the whole operation, so an edit that changes both fill and
            // stroke opacity needs two operations.
            if (_stroke)
            {
                entry.Element.StrokeOpacity = pick(entry);
            }
            else
            {
                entry.Element.FillOpacity = pick(entry);
            }
        }
    }

    public sealed record Entry(
        SvgElement Element,
        float Before,
        float After);
}
