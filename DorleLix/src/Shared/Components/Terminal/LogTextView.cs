using System;
using Avalonia.Controls;
using Avalonia.Input;

namespace DorleLix.Modules.Shared.Components.Terminal;

/// <summary>
/// Selectable text of a <see cref="TerminalLog"/>. Dragging a selection past the top or bottom of
/// the visible part asks the hosting scroll viewer to scroll by that distance.
/// </summary>
public class LogTextView : SelectableTextBlock
{
    private TerminalLog? _log;
    private double _viewportTop;
    private double _viewportHeight;
    private bool _selecting;

    protected override Type StyleKeyOverride => typeof(SelectableTextBlock);

    /// <summary>Raised with the distance to scroll while a selection is dragged out of view.</summary>
    public event Action<double>? DragScrollRequested;

    public TerminalLog? Log
    {
        get => _log;
        set
        {
            _log = value;
            LogChanged();
        }
    }

    /// <summary>Shows the log's current text.</summary>
    public void LogChanged() => Text = _log?.Text;

    /// <summary>Part of this control visible in the viewer, in its own coordinates.</summary>
    public void SetViewport(double top, double height)
    {
        _viewportTop = top;
        _viewportHeight = height;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        _selecting = e.GetCurrentPoint(this).Properties.IsLeftButtonPressed;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!_selecting) return;

        var y = e.GetPosition(this).Y;
        if (y < _viewportTop)
            DragScrollRequested?.Invoke(y - _viewportTop);
        else if (y > _viewportTop + _viewportHeight)
            DragScrollRequested?.Invoke(y - _viewportTop - _viewportHeight);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _selecting = false;
    }
}
