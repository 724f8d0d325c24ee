/*
 * An Expander that takes its body through PanelContent: a class handler copies each new
 * PanelContent value into Content. It starts expanded and stretched horizontally.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Components.CollapsiblePanel;

/// <summary>
/// Painel com título que abre e fecha o conteúdo (PanelContent); começa aberto.
/// </summary>
public class CollapsiblePanel : Expander
{
    public static readonly StyledProperty<object?> PanelContentProperty =
        AvaloniaProperty.Register<CollapsiblePanel, object?>(nameof(PanelContent));

    static CollapsiblePanel()
    {
        // The copy runs one way only: setting Content directly does not update PanelContent.
        PanelContentProperty.Changed.AddClassHandler<CollapsiblePanel>((panel, e) => panel.Content = e.NewValue);
    }

    public CollapsiblePanel()
    {
        IsExpanded = true;
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
    }

    /// <summary>
    /// Returning Expander's type makes the panel pick up the Expander theme.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Expander);

    public object? PanelContent
    {
        get => GetValue(PanelContentProperty);
        set => SetValue(PanelContentProperty, value);
    }
}
