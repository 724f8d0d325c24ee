/*
 * Builds, in code rather than markup, the control for a file field of a plugin form: a label, a
 * row with the chosen file name and two buttons, and a help line. Every binding is a path resolved
 * against the DataContext that the returned panel inherits, so it must be placed where that
 * context exposes these members. Clearing runs a command on that context itself, while choosing a
 * file runs a command found on the enclosing ItemsControl's context and passes the current context
 * as its parameter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using DorleLix.Modules.Shared.Pages.Plugins.Form;
using IconPacks.Avalonia.Lucide;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form
{
    public partial class PluginFormView
    {
        private Control CreateFileField(PluginFileFieldViewModel field)
        {
            var root = new StackPanel
            {
                Spacing = 6,
                Margin = new Thickness(0, 0, 0, 12)
            };
            // Binding visibility on the root hides the label, the file row and the help line
            // together.
            root.Bind(IsVisibleProperty, new Binding("Visivel"));

            var label = new TextBlock();
            label.Classes.Add("fieldLabel");
            label.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
            root.Children.Add(label);

            // With "*,Auto" the file box takes all the width left after the buttons, so a long
            // name is cut with an ellipsis instead of pushing the buttons out.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8
            };
            root.Children.Add(row);

            var fileBox = new Border
            {
                Padding = new Thickness(10, 7, 10, 7)
            };
            Grid.SetColumn(fileBox, 0);
            // A dynamic resource reference follows theme changes at runtime, unlike a one-time
            // lookup.
            fileBox[!Border.BackgroundProperty] = new DynamicResourceExtension("DueInsetBrush");
            // The corner radius is read only once, here; if the resource is missing or is not a
            // CornerRadius, the border keeps its default corners.
            if (this.TryFindResource("RadiusSm", out var radius) && radius is CornerRadius cornerRadius)
            {
                fileBox.CornerRadius = cornerRadius;
            }

            var fileName = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12
            };
            fileName.Bind(TextBlock.TextProperty, new Binding("NomeExibido"));
            fileBox.Child = fileName;
            row.Children.Add(fileBox);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };
            Grid.SetColumn(buttons, 1);
            row.Children.Add(buttons);

            var clearButton = new Button
            {
                Width = 30,
                Height = 30,
                VerticalAlignment = VerticalAlignment.Center
            };
            clearButton.Classes.Add("iconGhost");
            // The clear button shows only while TemArquivo is true, so it is hidden when no file
            // has been chosen.
            clearButton.Bind(IsVisibleProperty, new Binding("TemArquivo"));
            clearButton.Bind(Button.CommandProperty, new Binding("LimparCommand"));
            ToolTip.SetTip(clearButton, "Remover arquivo");
            AutomationProperties.SetName(clearButton, "Remover arquivo");
            clearButton.Content = new PackIconLucide
            {
                Width = 14,
                Height = 14,
                Kind = PackIconLucideKind.X
            };
            buttons.Children.Add(clearButton);

            var pickButton = new Button
            {
                Content = "Escolher..."
            };
            pickButton.Classes.Add("soft");
            pickButton.Classes.Add("sm");
            // The command lives on the DataContext of the nearest ItemsControl ancestor; if there
            // is no such ancestor, the binding has no source and the button gets no command.
            pickButton.Bind(Button.CommandProperty, new Binding("DataContext.EscolherArquivoCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // An empty binding passes the current DataContext itself, so the shared command
            // receives the item this panel is bound to.
            pickButton.Bind(Button.CommandParameterProperty, new Binding());
            buttons.Children.Add(pickButton);

            var help = new TextBlock();
            help.Classes.Add("campoAjuda");
            help.Bind(TextBlock.TextProperty, new Binding("Ajuda"));
            help.Bind(IsVisibleProperty, new Binding("TemAjuda"));
            root.Children.Add(help);

            return root;
        }
    }
}
