using System;
using System.Collections.Generic;
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Undoable colour inversion on each selected element's Fill or Stroke paint.
/// Each entry names the channel it touched; the other channel is left
/// untouched, so Undo restores exactly the property that was changed.
/// </summary>
public sealed class InvertColorsOperation : ISvgWorkspaceOperation
{
    private readonly IReadOnlyList<Entry> _entries;

    public InvertColorsOperation(IReadOnlyList<Entry> entries)
    {
        _entries = entries;
    }

    public void Undo() => Apply(entry => entry.Before);

    public void Redo() => Apply(entry => entry.After);

    /// <summary>
    /// Undo and Redo share this loop and differ only in which paint pick returns, so each entry
    /// always writes the same property both ways.
    /// </summary>
    private void Apply(Func<Entry, SvgPaintServer> pick)
    {
        foreach (var entry in _entries)
        {
            // Any channel other than Fill falls through to Stroke, so each entry writes exactly
            // one property.
            if (entry.Channel == Channel.Fill)
            {
                entry.Element.Fill = pick(entry);
            }
            else
            {
                entry.Element.Stroke = pick(entry);
            }
        }
    }

    public enum Channel
    {
        Fill,
        Stroke,
    }

    public sealed record Entry(
        SvgElement Element,
        Channel Channel,
        SvgPaintServer Before,
        SvgPaintServer After);
}
