/*
 * Builds, in code rather than markup, the form row for a file field: a label, a read-only box
 * showing the chosen file's name, a choose button and optional help text. Every part is bound by
 * path to the row's inherited data context. The button defers to a command held above the list,
 * passing the row's own item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.ReactiveUI;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form
{
    public partial class PluginFormView
    {
        private static Control CreateFileFieldRow(PluginFileFieldViewModel viewModel)
        {
            var row = new Border();
            row.Classes.Add("linha");
            // The class "recuado" is added while EmGrupoAvancado is true and removed while it is
            // false.
            row.BindClass("recuado", new Binding("EmGrupoAvancado"), null);
            row.Bind(Visual.IsVisibleProperty, new Binding("Visivel"));

            // Column 0 is a fixed 118 units wide for the label, column 1 takes the remaining
            // width, and row 1 holds the help text.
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
            // With no row or column set, the label sits at row 0, column 0.
            layout.Children.Add(label);

            var fieldGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8
            };
            Grid.SetColumn(fieldGrid, 1);
            layout.Children.Add(fieldGrid);

            var field = new Border
            {
                Padding = new Thickness(12, 0, 12, 0)
            };
            field.Classes.Add("campo");
            fieldGrid.Children.Add(field);

            var value = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12
            };
            value.Bind(TextBlock.TextProperty, new Binding("NomeExibido"));
            field.Child = value;

            var chooseButton = new Button
            {
                Content = "Escolher..."
            };
            Grid.SetColumn(chooseButton, 1);
            chooseButton.Classes.Add("soft");
            chooseButton.Classes.Add("sm");
            // The command is read from the DataContext of the nearest ItemsControl ancestor, not
            // from the item, so all rows share the list-level command.
            chooseButton.Bind(Button.CommandProperty, new Binding("DataContext.EscolherArquivoCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // A path-less Binding passes the row's own DataContext, so the shared command receives
            // the item this row shows.
            chooseButton.Bind(Button.CommandParameterProperty, new Binding());
            fieldGrid.Children.Add(chooseButton);

            var help = new TextBlock
            {
                Margin = new Thickness(2, 4, 0, 0)
            };
            // Row 1, column 1 places the help text under the field box, aligned with it rather
            // than with the label.
            Grid.SetRow(help, 1);
            Grid.SetColumn(help, 1);
            help.Classes.Add("campoAjuda");
            help.Bind(TextBlock.TextProperty, new Binding("Ajuda"));
            help.Bind(Visual.IsVisibleProperty, new Binding("TemAjuda"));
            layout.Children.Add(help);

            return row;
        }
    }
}
