using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Undo/redo history for SVG workspace edits.
/// </summary>
public sealed class SvgWorkspaceHistory
{
    /// <summary>
    /// Maximum retained undo steps (oldest entries are dropped once exceeded).
    /// </summary>
    public const int MaxUndoOperations = 200;

    private readonly List<ISvgWorkspaceOperation> _undo = new();
    private readonly Stack<ISvgWorkspaceOperation> _redo = new();

    public SvgWorkspaceHistory(SvgDocument document)
    {
        Document = document;
    }

    public SvgDocument Document { get; }

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    public void Record(ISvgWorkspaceOperation operation)
    {
        _undo.Add(operation);
        // Removing index 0 drops the oldest step. With 200 steps kept, recording the 201st
        // discards the first.
        if (_undo.Count > MaxUndoOperations)
            _undo.RemoveAt(0);
        // A new edit starts a fresh branch, so steps that could have been redone are no longer
        // reachable.
        _redo.Clear();
    }

    public ISvgWorkspaceOperation? Undo()
    {
        if (_undo.Count == 0)
            return null;

        var op = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        op.Undo();
        _redo.Push(op);
        return op;
    }

    public ISvgWorkspaceOperation? Redo()
    {
        if (_redo.Count == 0)
            return null;

        var op = _redo.Pop();
        op.Redo();
        // No cap check is needed here: undo and redo together never hold more than
        // MaxUndoOperations steps, because Record clears redo after trimming.
        _undo.Add(op);
        return op;
    }

    /// <summary>
    /// Removes pending add-element steps for an element being discarded before commit.
    /// </summary>
    public void DiscardAdd(SvgElement element)
    {
        // Matching is by reference, so only steps for this exact element instance are removed. The
        // redo stack is not touched.
        _undo.RemoveAll(op => op is AddElementOperation add && ReferenceEquals(add.Element, element));
    }
}
