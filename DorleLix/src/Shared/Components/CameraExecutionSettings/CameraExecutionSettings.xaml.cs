/*
 * Avalonia user control exposing a single bindable command property for the template manager.
 */
using Avalonia;
using Avalonia.Controls;
using System.Windows.Input;
using DorleLix.Modules.Shared.Components.CameraExecutionSettings;

namespace DorleLix.Modules.Shared.Components.CameraExecutionSettings;

public partial class CameraExecutionSettings : UserControl
{
    /// <summary>
    /// A styled property lets a parent view supply the command by binding or style; until one is
    /// set, it stays null.
    /// </summary>
    public static readonly StyledProperty<ICommand> OpenTemplateManagerCommandProperty =
        AvaloniaProperty.Register<CameraExecutionSettings, ICommand>(nameof(OpenTemplateManagerCommand));

    public ICommand OpenTemplateManagerCommand
    {
        get => GetValue(OpenTemplateManagerCommandProperty);
        set => SetValue(OpenTemplateManagerCommandProperty, value);
    }

    public CameraExecutionSettings()
    {
        // Loads the control's XAML content into this instance.
        InitializeComponent();
    }
}
