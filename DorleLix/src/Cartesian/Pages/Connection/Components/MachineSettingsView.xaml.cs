/*
 * Builds in code the two row templates used by the machine settings view. One is a setting row
 * with a code, a description, an editable value and an apply button. The other is a power row with
 * a name, a zap icon and a percentage. Each template is created once and builds a new control tree
 * for every item it renders. Data reaches the controls only through bindings to the item's
 * DataContext. Brushes come from dynamic resources, so the colours follow resource changes such as
 * a theme switch.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using DorleLix.Modules.Shared.Converters;
using IconPacks.Avalonia.Lucide;

namespace DorleLix.Modules.Cartesian.Pages.Connection.Components
{
    public partial class MachineSettingsView
    {
        /// <summary>
        /// A single shared converter instance, so it can be referenced without creating a new
        /// converter on each use.
        /// </summary>
        public static readonly CountIsZeroConverter CountIsZero = new CountIsZeroConverter();

        /// <summary>
        /// FuncDataTemplate&lt;object&gt; matches any item type and ignores both lambda arguments,
        /// so every row gets fresh controls and is tied to its item only through the relative
        /// bindings below.
        /// </summary>
        public static readonly IDataTemplate SettingRowTemplate =
            new FuncDataTemplate<object>((_, _) => BuildSettingRow());

        public static readonly IDataTemplate PowerRowTemplate =
            new FuncDataTemplate<object>((_, _) => BuildPowerRow());

        private static Control BuildSettingRow()
        {
            // A bottom-only border thickness of 1 draws one separator line under each row.
            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 8, 0, 8)
            };
            border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("DueBorderBrush"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("72,*,160,Auto"),
                ColumnSpacing = 12
            };
            border.Child = grid;

            var code = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(code, 0);
            // Paths such as "Code" resolve against the row's DataContext, which is the rendered
            // item.
            code.Bind(TextBlock.TextProperty, new Binding("Code"));
            code.Classes.Add("mono");
            code.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DueAccentBrush"));
            grid.Children.Add(code);

            var description = new TextBlock
            {
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(description, 1);
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DueTextMutedBrush"));
            grid.Children.Add(description);

            var value = new TextBox
            {
                FontSize = 13,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(value, 2);
            // TextBox.Text binds two-way by default in Avalonia, so edits are written back to the
            // item's Value.
            value.Bind(TextBox.TextProperty, new Binding("Value"));
            value.Classes.Add("mono");
            grid.Children.Add(value);

            var apply = new Button { Content = "Definir" };
            Grid.SetColumn(apply, 3);
            apply.Classes.Add("soft");
            // The command is looked up on the DataContext of the nearest ancestor ItemsControl,
            // meaning the list's owner rather than the item, so one command serves every row.
            apply.Bind(Button.CommandProperty, new Binding("DataContext.ApplySettingCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // A path-less Binding passes the item itself as the parameter, telling the shared
            // command which setting to apply.
            apply.Bind(Button.CommandParameterProperty, new Binding());
            grid.Children.Add(apply);

            return border;
        }

        private static Control BuildPowerRow()
        {
            // The name fills the first column and the power group hugs the right edge.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(10, 8, 18, 8)
            };

            var name = new TextBlock
            {
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(name, 0);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DueTextBrush"));
            grid.Children.Add(name);

            var power = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(power, 1);
            grid.Children.Add(power);

            var icon = new PackIconLucide
            {
                Width = 13,
                Height = 13,
                Kind = PackIconLucideKind.Zap
            };
            icon.Bind(PackIconLucide.ForegroundProperty, new DynamicResourceExtension("DueTextMutedBrush"));
            power.Children.Add(icon);

            var percent = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            // StringFormat appends a percent sign, so a Power of 75 shows as "75%".
            percent.Bind(TextBlock.TextProperty, new Binding("Power") { StringFormat = "{0}%" });
            percent.Classes.Add("mono");
            percent.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DueTextMutedBrush"));
            power.Children.Add(percent);

            return grid;
        }
    }
}
