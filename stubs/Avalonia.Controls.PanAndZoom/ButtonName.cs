// Stands in for Avalonia.Controls.PanAndZoom.ButtonName from the Avalonia.Controls.PanAndZoom package (not served here).
namespace Avalonia.Controls.PanAndZoom;

/// <summary>The mouse button that pans a <see cref="ZoomBorder"/>.</summary>
public enum ButtonName
{
    Left,
    Right,
    Middle
}
