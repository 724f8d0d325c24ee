/*
 * Builds in code the row shown for one filter in a list: a bordered grid holding up and down
 * buttons, the filter's name, and edit and remove icon buttons. BuildFilterItem assembles the row,
 * and the static helpers create its buttons. Each button's command comes from the view model of
 * the nearest enclosing ListBox, and its parameter is the row's own item. Brushes and icon styling
 * follow resource observables, so they update when resources change; the corner radius and the
 * name converter are read once, when the row is built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using SvgImage = Avalonia.Svg.Skia.Svg;

namespace DorleLix.Modules.Shared.Pages.Camera.Components
{
    public partial class CameraFiltersView
    {
        /// <summary>
        /// Base URI that each SvgImage uses to resolve the relative asset paths given to
        /// CreateActionButton.
        /// </summary>
        private static readonly Uri ViewBaseUri =
            new Uri("avares://DorleLix/Modules/Shared/Pages/Camera/Components/CameraFiltersView.axaml");

        private Control BuildFilterItem()
        {
            var border = new Border
            {
                Padding = new Thickness(10, 8, 10, 8),
                BorderThickness = new Thickness(1, 1, 1, 1)
            };
            // If the resource is missing or is not a CornerRadius, the border keeps its default
            // radius.
            if (this.TryFindResource("RadiusSm", out var radius) && radius is CornerRadius cornerRadius)
                border.CornerRadius = cornerRadius;
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("DueCardBrush"));
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("DueBorderBrush"));

            // The first Auto column holds the move buttons, the star column gives the name all
            // remaining width, and the last two Auto columns hold the edit and remove buttons.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                ColumnSpacing = 8
            };
            border.Child = grid;

            var movePanel = new StackPanel { Spacing = 2 };
            Grid.SetColumn(movePanel, 0);
            movePanel.Children.Add(CreateMoveButton("↑", "MoveFilterUpCommand"));
            movePanel.Children.Add(CreateMoveButton("↓", "MoveFilterDownCommand"));
            grid.Children.Add(movePanel);

            // The lookup result is not checked; if it fails, the cast below yields null and the
            // binding converts Type without a custom converter.
            this.TryFindResource("FiltersConverter", out var filtersConverter);
            var nameText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 13,
                FontWeight = FontWeight.Medium
            };
            Grid.SetColumn(nameText, 1);
            nameText.Bind(TextBlock.TextProperty, new Binding("Type")
            {
                Converter = filtersConverter as IValueConverter
            });
            nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("DueTextBrush"));
            grid.Children.Add(nameText);

            var editButton = CreateActionButton(
                "Editar filtro", "EditFilterCommand", "\\Modules\\Shared\\Assets\\pen.svg", "IconBrush");
            Grid.SetColumn(editButton, 2);
            grid.Children.Add(editButton);

            var removeButton = CreateActionButton(
                "Remover filtro", "RemoveFilterCommand", "\\Modules\\Shared\\Assets\\xmark.svg", "IconDangerBrush");
            Grid.SetColumn(removeButton, 3);
            grid.Children.Add(removeButton);

            return border;
        }

        private static Button CreateMoveButton(string content, string commandName)
        {
            var button = new Button
            {
                Content = content,
                Width = 22,
                Height = 18,
                FontSize = 10
            };
            button.Classes.Add("iconGhost");
            button.Bind(Button.CommandProperty, CreateListCommandBinding(commandName));
            // An empty Binding passes the row's DataContext, the filter item itself, so the shared
            // list-level command knows which entry to move.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        private static Button CreateActionButton(string tip, string commandName, string iconPath, string iconBrushKey)
        {
            var button = new Button
            {
                Width = 30,
                Height = 28
            };
            button.Classes.Add("iconGhost");
            ToolTip.SetTip(button, tip);
            button.Bind(Button.CommandProperty, CreateListCommandBinding(commandName));
            // Gives the edit and remove commands the row's filter item, as the move buttons do.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var icon = new SvgImage(ViewBaseUri)
            {
                Path = iconPath,
                Width = 14,
                Height = 14
            };
            // The icon's CSS is taken from the named resource and re-applied whenever that
            // resource changes.
            icon.Bind(SvgImage.CssProperty, icon.GetResourceObservable(iconBrushKey));
            button.Content = icon;
            return button;
        }

        /// <summary>
        /// Commands live on the ListBox's DataContext rather than on each item, so FindAncestor
        /// walks up the tree to the first ListBox; with no ListBox above the button, the binding
        /// finds no source and no command is set.
        /// </summary>
        private static Binding CreateListCommandBinding(string commandName) =>
            new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ListBox)
                }
            };
    }
}
