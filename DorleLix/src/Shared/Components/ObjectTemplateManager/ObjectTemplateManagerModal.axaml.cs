/*
 * Avalonia user control that takes a template manager view model, an open flag and a close command
 * as styled properties, so a parent view can set or bind all three. Its constructor loads the
 * control's paired markup.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Components.ObjectTemplateManager;

public partial class ObjectTemplateManagerModal : UserControl
{
    /// <summary>
    /// Defaults to null until a parent supplies a manager.
    /// </summary>
    public static readonly StyledProperty<ObjectTemplateManagerViewModel?> ManagerProperty =
        AvaloniaProperty.Register<ObjectTemplateManagerModal, ObjectTemplateManagerViewModel?>(
            nameof(Manager));

    /// <summary>
    /// Defaults to false unless a parent sets or binds it.
    /// </summary>
    public static readonly StyledProperty<bool> IsOpenProperty =
        AvaloniaProperty.Register<ObjectTemplateManagerModal, bool>(nameof(IsOpen));

    /// <summary>
    /// Defaults to null, so no close command exists until one is assigned.
    /// </summary>
    public static readonly StyledProperty<ICommand?> CloseCommandProperty =
        AvaloniaProperty.Register<ObjectTemplateManagerModal, ICommand?>(nameof(CloseCommand));

    public ObjectTemplateManagerViewModel? Manager
    {
        get => GetValue(ManagerProperty);
        set => SetValue(ManagerProperty, value);
    }

    public bool IsOpen
    {
        get => GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public ICommand? CloseCommand
    {
        get => GetValue(CloseCommandProperty);
        set => SetValue(CloseCommandProperty, value);
    }

    public ObjectTemplateManagerModal()
    {
        // Loads the paired markup; any named markup elements are only available after this call.
        InitializeComponent();
    }
}
