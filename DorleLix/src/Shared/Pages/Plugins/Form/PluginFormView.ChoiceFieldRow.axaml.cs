/*
 * Builds one form row for a choice field: a label in a 118-pixel first column, and in the second
 * column a combo box beside a 28-pixel restore button, with help text on a second row under the
 * editor. Every text, list, selection, visibility flag and style class comes from path bindings
 * resolved against the DataContext the row inherits, so the returned control keeps no state of its
 * own.
 */
#pragma warning disable IL3050 // Calling members annotated with 'RequiresDynamicCodeAttribute' may break functionality when AOT compiling.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.ReactiveUI;
using ReactiveUI;
using DorleLix.Modules.Shared.Services.Plugins;
using DorleLix.Modules.Shared.Services.Plugins.Runtime;
using DorleLix.Modules.Shared.ViewModels;
using LucideIcon = IconPacks.Avalonia.Lucide.PackIconLucide;
using LucideKind = IconPacks.Avalonia.Lucide.PackIconLucideKind;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form;

public partial class PluginFormView
{
    private static Control CreateChoiceFieldRow(PluginChoiceFieldViewModel viewModel)
    {
        var row = new Border();
        row.Classes.Add("linha");
        // Toggles the "recuado" class on the row for as long as EmGrupoAvancado is true.
        row.BindClass("recuado", new Binding("EmGrupoAvancado"), null);
        row.Bind(Visual.IsVisibleProperty, new Binding("Visivel"));

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("118,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 10)
        };
        row.Child = layout;

        var label = new TextBlock();
        label.Classes.Add("linhaRotulo");
        label.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        layout.Children.Add(label);

        var editor = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,28"),
            ColumnSpacing = 6
        };
        // The editor and the help text sit in column 1, while the label stays in the default
        // column 0 and row 0.
        Grid.SetColumn(editor, 1);
        layout.Children.Add(editor);

        var field = new Border();
        field.Classes.Add("campo");
        field.BindClass("alterado", new Binding("AlteradoDoPadrao"), null);
        editor.Children.Add(field);

        var choices = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<PluginChoice>((choice, _) =>
            {
                var text = new TextBlock();
                // Inside the item template, "Rotulo" resolves against the PluginChoice item, not
                // against the row's own Rotulo.
                text.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
                return text;
            })
        };
        choices.Bind(ItemsControl.ItemsSourceProperty, new Binding("Opcoes"));
        // The binding is TwoWay, so picking an item writes it back to Selecionada, and a change
        // made to Selecionada elsewhere updates the shown item.
        choices.Bind(ComboBox.SelectedItemProperty, new Binding("Selecionada") { Mode = BindingMode.TwoWay });
        field.Child = choices;

        var restore = new Button
        {
            Content = new LucideIcon
            {
                Width = 14,
                Height = 14,
                Kind = LucideKind.RotateCcw
            }
        };
        Grid.SetColumn(restore, 1);
        restore.Classes.Add("iconGhost");
        restore.Classes.Add("restaurar");
        // The button shows only while the value differs from its default, which is the same flag
        // that adds "alterado" to the field border.
        restore.Bind(Visual.IsVisibleProperty, new Binding("AlteradoDoPadrao"));
        restore.Bind(Button.CommandProperty, new Binding("RestaurarCommand"));
        ToolTip.SetTip(restore, "Restaurar o valor padrão");
        editor.Children.Add(restore);

        var help = new TextBlock
        {
            Margin = new Thickness(2, 4, 0, 0)
        };
        // Row 1, column 1 places the help under the editor, aligned with it rather than with the
        // label. TemAjuda hides it, so a field without help leaves no empty line.
        Grid.SetRow(help, 1);
        Grid.SetColumn(help, 1);
        help.Classes.Add("campoAjuda");
        help.Bind(TextBlock.TextProperty, new Binding("Ajuda"));
        help.Bind(Visual.IsVisibleProperty, new Binding("TemAjuda"));
        layout.Children.Add(help);

        return row;
    }
}
