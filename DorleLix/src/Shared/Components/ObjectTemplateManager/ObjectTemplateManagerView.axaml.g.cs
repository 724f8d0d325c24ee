using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using IconPacks.Avalonia.Lucide;

namespace DorleLix.Modules.Shared.Components.ObjectTemplateManager
{
    public partial class ObjectTemplateManagerView : UserControl
    {
        private partial class XamlClosure_27
        {
            public static object Build_4(IServiceProvider serviceProvider)
            {
                var root = new Grid { ColumnSpacing = 8 };
                root.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                root.ColumnDefinitions.Add(new ColumnDefinition(0, GridUnitType.Auto));

                var infoPanel = new StackPanel
                {
                    Spacing = 1,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(infoPanel, 0);
                root.Children.Add(infoPanel);

                var nameText = new TextBlock();
                nameText.Classes.Add("tplName");
                nameText.Bind(TextBlock.TextProperty, BindToItem(global::CompiledAvaloniaXaml.XamlIlHelpers.tiv()));
                nameText.TextTrimming = TextTrimming.CharacterEllipsis;
                infoPanel.Children.Add(nameText);

                var detailText = new TextBlock { FontSize = 10 };
                detailText.Classes.Add("mono");
                detailText.TextTrimming = TextTrimming.CharacterEllipsis;
                detailText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DueTextFaintBrush"));
                detailText.Bind(TextBlock.TextProperty, BindToItem(global::CompiledAvaloniaXaml.XamlIlHelpers.tix()));
                infoPanel.Children.Add(detailText);

                var actionsPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(actionsPanel, 1);
                root.Children.Add(actionsPanel);

                var deselectButton = CreateIconButton("Desselecionar template", PackIconLucideKind.CircleX, "DueAccentBrush");
                deselectButton.Bind(Visual.IsVisibleProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                    .Ancestor(typeof(ListBoxItem), 0)
                    .Property(ListBoxItem.IsSelectedProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .Build()));
                deselectButton.Bind(Button.CommandProperty, BindToListCommand(global::CompiledAvaloniaXaml.XamlIlHelpers.tiz()));
                actionsPanel.Children.Add(deselectButton);

                var deleteButton = CreateIconButton("Excluir template", PackIconLucideKind.Trash2, "DueRedBrush");
                deleteButton.Bind(Button.CommandProperty, BindToListCommand(global::CompiledAvaloniaXaml.XamlIlHelpers.tjb()));
                actionsPanel.Children.Add(deleteButton);

                return root;
            }

            private static Button CreateIconButton(string tip, PackIconLucideKind kind, string brushKey)
            {
                var button = new Button
                {
                    Width = 26,
                    Height = 26,
                    Padding = new Thickness(0),
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                button.Classes.Add("iconGhost");
                ToolTip.SetTip(button, tip);

                var icon = new PackIconLucide
                {
                    Width = 13,
                    Height = 13,
                    Kind = kind
                };
                icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension(brushKey));
                button.Content = icon;

                return button;
            }

            private static CompiledBindingExtension BindToItem(IPropertyInfo property)
            {
                return new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }

            private static CompiledBindingExtension BindToListCommand(IPropertyInfo command)
            {
                return new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                    .Ancestor(typeof(ListBox), 0)
                    .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<ObjectTemplateManagerViewModel>()
                    .Property(command, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }
        }
    }
}
