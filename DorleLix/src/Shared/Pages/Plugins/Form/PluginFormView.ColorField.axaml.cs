using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.ReactiveUI;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form;

public partial class PluginFormView
{
    // Campo de cor: rótulo, seletor de cor e texto de ajuda
    private Control CreateColorField(PluginColorFieldViewModel field)
    {
        var panel = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(0, 0, 0, 12)
        };
        // Hiding the panel hides the label, picker and help text together.
        panel.Bind(IsVisibleProperty, new Binding("Visivel"));

        var label = new TextBlock();
        label.Classes.Add("fieldLabel");
        label.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        panel.Children.Add(label);

        var colorPicker = new ColorPicker
        {
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Two-way so picker edits write back to the hex Value through the converter. If no
        // "HexParaCor" resource is found, the cast yields null and the binding has no converter.
        colorPicker.Bind(ColorView.ColorProperty, new Binding("Valor")
        {
            Mode = BindingMode.TwoWay,
            Converter = this.FindResource("HexParaCor") as IValueConverter
        });
        panel.Children.Add(colorPicker);

        // Texto de ajuda abaixo
        var helpTextBlock = new TextBlock();
        helpTextBlock.Classes.Add("campoAjuda");
        helpTextBlock.Bind(TextBlock.TextProperty, new Binding("Ajuda"));
        // The help text shows only when TemAjuda is true.
        helpTextBlock.Bind(IsVisibleProperty, new Binding("TemAjuda"));
        panel.Children.Add(helpTextBlock);

        return panel;
    }

    // Na seção, a cor usa o mesmo campo do topo do formulário.
    private Control CreateColorFieldRow(PluginColorFieldViewModel field) => CreateColorField(field);
}
