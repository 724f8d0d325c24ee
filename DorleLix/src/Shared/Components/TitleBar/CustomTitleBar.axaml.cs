using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace DorleLix.Modules.Shared.Components;

/// <summary>
/// Title bar of the windows drawn without system decorations: drags the window, and minimizes,
/// maximizes or closes it.
/// </summary>
public partial class CustomTitleBar : UserControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<CustomTitleBar, string?>(nameof(Title));

    /// <summary>
    /// Defaults to true. Turning it off also disables the double-click toggle on the drag area.
    /// </summary>
    public static readonly StyledProperty<bool> ShowMaximizeButtonProperty =
        AvaloniaProperty.Register<CustomTitleBar, bool>(nameof(ShowMaximizeButton), true);

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public bool ShowMaximizeButton
    {
        get => GetValue(ShowMaximizeButtonProperty);
        set => SetValue(ShowMaximizeButtonProperty, value);
    }

    public CustomTitleBar()
    {
        InitializeComponent();
        DragArea.PointerPressed += DragArea_PointerPressed;
    }

    /// <summary>
    /// Null while the bar is not in a Window, so every handler checks it first.
    /// </summary>
    private Window? HostWindow => TopLevel.GetTopLevel(this) as Window;

    private void DragArea_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press on a hosted bar acts. Other buttons are ignored.
        if (HostWindow is not { } window || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        // A double click toggles maximized, where the window may be maximized at all.
        if (e.ClickCount == 2 && ShowMaximizeButton)
            ToggleMaximized(window);
        else
            window.BeginMoveDrag(e);
    }

    private void Minimize_Click(object? sender, RoutedEventArgs e)
    {
        if (HostWindow is { } window)
            window.WindowState = WindowState.Minimized;
    }

    private void Maximize_Click(object? sender, RoutedEventArgs e)
    {
        if (HostWindow is { } window)
            ToggleMaximized(window);
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        HostWindow?.Close();
    }

    /// <summary>
    /// Any state other than Maximized becomes Maximized, including FullScreen and Minimized.
    /// </summary>
    private static void ToggleMaximized(Window window)
    {
        window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
}
