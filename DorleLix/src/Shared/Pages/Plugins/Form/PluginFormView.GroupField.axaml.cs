/*
 * Builds a plugin form's group section in code as one Grid, for the form view to insert. The Grid
 * holds a header (title, optional help text and a divider line) and a toggle button. Every value
 * comes from a path binding, which Avalonia resolves against the DataContext the Grid inherits.
 * Visivel, Aberto and TemAjuda on that context decide what is visible.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.ReactiveUI;
using Avalonia.Markup.Xaml;
using DorleLix.Modules.Shared.Pages.Plugins.Form;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form
{
    public partial class PluginFormView
    {
        private static Grid CreateGroupField(PluginGroupFieldViewModel field)
        {
            var root = new Grid();
            // A false Visivel hides the whole section, header and button alike.
            root.Bind(Visual.IsVisibleProperty, new Binding("Visivel"));

            var header = new StackPanel
            {
                Spacing = 6,
                Margin = new Thickness(0, 8, 0, 10)
            };
            // Header and button bind Aberto in opposite senses, so only one of them shows.
            // Both sit in the same single grid cell, which is why they never overlap on screen.
            header.Bind(Visual.IsVisibleProperty, new Binding("!Aberto") { Converter = BoolConverters.Not });
            root.Children.Add(header);

            var title = new TextBlock { FontSize = 13 };
            title.Classes.Add("sectionTitle");
            title.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
            header.Children.Add(title);

            var help = new TextBlock();
            help.Classes.Add("campoAjuda");
            help.Bind(TextBlock.TextProperty, new Binding("Ajuda"));
            // The help line shows only while TemAjuda is true. It does not check whether Ajuda
            // actually holds text.
            help.Bind(Visual.IsVisibleProperty, new Binding("TemAjuda"));
            header.Children.Add(help);

            var divider = new Rectangle { Height = 1 };
            // A resource observable updates the fill whenever DueBorderBrush resolves to a new
            // brush, for example when the theme changes.
            divider.Bind(Shape.FillProperty, divider.GetResourceObservable("DueBorderBrush"));
            header.Children.Add(divider);

            var toggleButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 12)
            };
            toggleButton.Classes.Add("default");
            toggleButton.Classes.Add("sm");
            // Unlike the header, this binding has no converter, so the button shows only while
            // Aberto is false.
            toggleButton.Bind(Visual.IsVisibleProperty, new Binding("!Aberto"));
            toggleButton.Bind(ContentControl.ContentProperty, new Binding("TextoDoBotao"));
            toggleButton.Bind(Button.CommandProperty, new Binding("AlternarCommand"));
            root.Children.Add(toggleButton);

            return root;
        }

        /// <summary>
        /// Rows reuse the section builder unchanged, so both calls return identical structures.
        /// </summary>
        private static Grid CreateGroupFieldRow(PluginGroupFieldViewModel field) => CreateGroupField(field);
    }
}
