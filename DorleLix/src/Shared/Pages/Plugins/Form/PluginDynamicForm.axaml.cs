/*
 * Builds Avalonia controls in code for two kinds of plugin form field: a choice field shown as a
 * combo box and a text field shown as a text box. Each is a vertical panel holding a label, the
 * input and a help line. The panel's visibility follows the field model's Visivel. None of the
 * bindings names a source, so they all resolve against the DataContext the panel inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using Avalonia.Interactivity;
using DorleLix.Modules.Shared.Services.Plugins.Runtime;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form
{
        public partial class PluginFormView
    {
        /// <summary>
        /// Bindings here have no source, so they resolve against the DataContext of the field view
        /// model; that model must expose Rotulo, Ajuda, TemAjuda and Visivel, plus Opcoes and
        /// Selecionada.
        /// </summary>
        private static Control CreateChoiceField(PluginChoiceFieldViewModel field)
        {
            // Spacing separates label, input and help; the bottom margin separates one field from
            // the next.
            var panel = new StackPanel
            {
                Spacing = 6,
                Margin = new Thickness(0, 0, 0, 12)
            };
            panel.Bind(Visual.IsVisibleProperty, new Binding("Visivel"));

            panel.Children.Add(BuildFieldLabel());

            var combo = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 260
            };
            combo.Bind(ItemsControl.ItemsSourceProperty, new Binding("Opcoes"));
            // TwoWay writes the user's pick back to Selecionada, and a model change moves the
            // combo's selection.
            combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Selecionada") { Mode = BindingMode.TwoWay });
            // Each item's DataContext is its PluginChoice, so "Rotulo" binds to the choice, not the
            // field.
            combo.ItemTemplate = new FuncDataTemplate<PluginChoice>((choice, _) => BuildChoiceItem());
            panel.Children.Add(combo);

            panel.Children.Add(BuildFieldHelp());

            return panel;
        }

        /// <summary>
        /// Builds a fresh TextBlock for each item the template renders.
        /// </summary>
        private static Control BuildChoiceItem()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
            return text;
        }

        /// <summary>
        /// The model here must expose Valor and MultiLinha besides Rotulo, Ajuda, TemAjuda and
        /// Visivel.
        /// </summary>
        private static Control CreateTextField(PluginTextFieldViewModel field)
        {
            var panel = new StackPanel
            {
                Spacing = 6,
                Margin = new Thickness(0, 0, 0, 12)
            };
            panel.Bind(Visual.IsVisibleProperty, new Binding("Visivel"));

            panel.Children.Add(BuildFieldLabel());

            var textBox = new TextBox();
            // TwoWay lets typed text flow back into Valor.
            textBox.Bind(TextBox.TextProperty, new Binding("Valor") { Mode = BindingMode.TwoWay });
            // When MultiLinha is false, Enter inserts no line break, though long text still wraps.
            textBox.Bind(TextBox.AcceptsReturnProperty, new Binding("MultiLinha"));
            textBox.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(textBox);

            panel.Children.Add(BuildFieldHelp());

            return panel;
        }

        private static TextBlock BuildFieldLabel()
        {
            var label = new TextBlock();
            // The style class lets form styles target field labels.
            label.Classes.Add("fieldLabel");
            label.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
            return label;
        }

        private static TextBlock BuildFieldHelp()
        {
            var help = new TextBlock();
            help.Classes.Add("campoAjuda");
            help.Bind(TextBlock.TextProperty, new Binding("Ajuda"));
            // TemAjuda hides the help line independently of its text.
            help.Bind(Visual.IsVisibleProperty, new Binding("TemAjuda"));
            return help;
        }
    }
}
