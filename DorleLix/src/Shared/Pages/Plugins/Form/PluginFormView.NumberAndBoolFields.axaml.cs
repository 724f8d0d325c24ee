/*
 * Builds the Avalonia controls for number and boolean plugin form fields in code rather than
 * markup. Each factory returns a StackPanel whose children bind by property name, with no explicit
 * source, so they resolve against the data context the panel inherits. The panel hides the whole
 * field through Visivel, a help line shows only through TemAjuda, and the value control writes
 * edits back through a TwoWay binding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.ReactiveUI;
using DorleLix.Modules.Shared.Converters;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form;

public partial class PluginFormView
{
    /// <summary>
    /// Gives back a new HexStringToColorConverter on each call, typed as object.
    /// </summary>
    private static object CreateHexParaCorResource()
    {
        return new HexStringToColorConverter();
    }

    /// <summary>
    /// Stacks label, stepper and help text with 6 units between them; the 12-unit bottom margin
    /// separates this field from the next one.
    /// </summary>
    private static Control CreateNumberField(PluginNumberFieldViewModel field)
    {
        var panel = new StackPanel
        {
            Spacing = 6D,
            Margin = new Thickness(0D, 0D, 0D, 12D)
        };
        // The whole field, message included, shows only while Visivel is true.
        panel.Bind(Visual.IsVisibleProperty, new Binding(nameof(PluginFieldViewModel.Visivel)));

        var label = new TextBlock();
        panel.Children.Add(label);
        label.Classes.Add("fieldLabel");
        label.Bind(TextBlock.TextProperty, new Binding(nameof(PluginFieldViewModel.Rotulo)));

        var stepper = new NumericUpDown();
        panel.Children.Add(stepper);
        stepper.Classes.Add("stepper");
        stepper.HorizontalAlignment = HorizontalAlignment.Left;
        stepper.Width = 180D;
        // Tag carries the field's Id, so the stepper control itself identifies which field it
        // belongs to.
        stepper.Bind(Control.TagProperty, new Binding(nameof(PluginFieldViewModel.Id)));
        // Minimum, Maximum, Increment and FormatString all come from the view model, so the
        // stepper's range and display follow the field's own settings.
        stepper.Bind(NumericUpDown.MinimumProperty, new Binding(nameof(PluginNumberFieldViewModel.MinimoControle)));
        stepper.Bind(NumericUpDown.MaximumProperty, new Binding(nameof(PluginNumberFieldViewModel.MaximoControle)));
        stepper.Bind(NumericUpDown.IncrementProperty, new Binding(nameof(PluginNumberFieldViewModel.Incremento)));
        stepper.Bind(NumericUpDown.FormatStringProperty, new Binding(nameof(PluginNumberFieldViewModel.Formato)));
        // TwoWay so that stepper edits are written back to Valor.
        stepper.Bind(NumericUpDown.ValueProperty, new Binding(nameof(PluginNumberFieldViewModel.Valor)) { Mode = BindingMode.TwoWay });

        var help = new TextBlock();
        panel.Children.Add(help);
        help.Classes.Add("campoAjuda");
        help.Bind(TextBlock.TextProperty, new Binding(nameof(PluginFieldViewModel.Ajuda)));
        // The message text is always bound, but it shows only while TemAjuda is true.
        help.Bind(Visual.IsVisibleProperty, new Binding(nameof(PluginFieldViewModel.TemAjuda)));

        return panel;
    }

    /// <summary>
    /// The check box shows Rotulo as its own content, so unlike the number field there is no
    /// separate label TextBlock, and spacing is tighter at 4 units.
    /// </summary>
    private static Control CreateBoolField(PluginBoolFieldViewModel field)
    {
        var panel = new StackPanel
        {
            Spacing = 4D,
            Margin = new Thickness(0D, 0D, 0D, 12D)
        };
        panel.Bind(Visual.IsVisibleProperty, new Binding(nameof(PluginFieldViewModel.Visivel)));

        var checkBox = new CheckBox();
        panel.Children.Add(checkBox);
        checkBox.Bind(ContentControl.ContentProperty, new Binding(nameof(PluginFieldViewModel.Rotulo)));
        // TwoWay so that toggling the box updates Valor.
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(PluginBoolFieldViewModel.Valor)) { Mode = BindingMode.TwoWay });

        var help = new TextBlock();
        panel.Children.Add(help);
        help.Classes.Add("campoAjuda");
        help.Bind(TextBlock.TextProperty, new Binding(nameof(PluginFieldViewModel.Ajuda)));
        help.Bind(Visual.IsVisibleProperty, new Binding(nameof(PluginFieldViewModel.TemAjuda)));
        // Indents the help text 28 units from the panel's left edge; the number field's help text
        // has no such indent.
        help.Margin = new Thickness(28D, 0D, 0D, 0D);

        return panel;
    }
}
