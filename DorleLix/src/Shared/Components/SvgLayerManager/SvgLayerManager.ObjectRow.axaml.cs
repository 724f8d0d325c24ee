/*
 * Builds in code the visual row for one object in the layer list: an indented border holding a
 * chevron toggle, a type icon, the name, and visibility and lock buttons. Each visual state comes
 * from bindings against the row's inherited data context: indent, selection, drop target,
 * expansion, visibility and lock. The two buttons bind to commands on the list box's data context
 * and pass the row's item as the parameter. Tap, context-request, pointer-press and pointer-move
 * handlers are attached to the whole border, so any point on the row can select, open a menu or
 * start a drag.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using IconPacks.Avalonia.Lucide;
using Microsoft.Extensions.DependencyInjection;

namespace DorleLix.Modules.Shared.Components.SvgLayerManager
{
    public partial class SvgLayerManager
    {
        private Grid? _dragGhostBox;
        private Grid? _dropIndicatorLine;
        private TextBlock? _dropIndicatorText;
        private Border? _friction;
        private Border? _column;

        /// <summary>
        /// None of the bindings here set a Source except the two command bindings, so everything
        /// else resolves against the DataContext that the row inherits once it is placed in the
        /// list.
        /// </summary>
        private Control BuildObjectRow()
        {
            var row = new Border();
            // Binding the border's margin to the item's IndentMargin shifts the whole row, chevron
            // included, so nested objects appear indented under their group.
            row.Bind(MarginProperty, new Binding("IndentMargin"));
            row.Classes.Add("objectRow");
            // BindClass adds or removes the class as the bound value changes, so the selected and
            // drop-target looks come from class-based styles rather than from properties set here.
            row.BindClass("selected", new Binding("IsSelected"), null);
            row.BindClass("dropTarget", new Binding("IsDropTarget"), null);
            row.Tapped += ObjectRow_Tapped;
            row.ContextRequested += ObjectRow_ContextRequested;
            // Pressing anywhere on the row goes to the drag-handle handler, so the row has no
            // separate grip.
            row.PointerPressed += DragHandle_PointerPressed;
            row.PointerMoved += ObjectRow_PointerMoved;

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("16,Auto,*,Auto,Auto"),
                Margin = new Thickness(4, 2, 4, 2)
            };
            row.Child = grid;

            // Expand/collapse toggle for groups
            var expandToggle = new ToggleButton();
            grid.Children.Add(expandToggle);
            Grid.SetColumn(expandToggle, 0);
            expandToggle.Classes.Add("chevronToggle");
            expandToggle.Width = 16;
            expandToggle.Height = 16;
            expandToggle.Bind(IsVisibleProperty, new Binding("IsGroup"));
            // TwoWay writes each toggle click back to the item's IsExpanded, and the Click handler
            // runs as well.
            expandToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay });
            expandToggle.Click += ExpandToggle_Click;
            ToolTip.SetTip(expandToggle, "Mostrar/ocultar itens do grupo");

            // Both chevrons share one cell and bind to opposite values of IsExpanded, so only one
            // shows at a time.
            var chevronGrid = new Grid();
            expandToggle.Content = chevronGrid;

            var chevronCollapsed = new PackIconLucide { Width = 10, Height = 10, Kind = PackIconLucideKind.ChevronRight };
            chevronGrid.Children.Add(chevronCollapsed);
            chevronCollapsed.Bind(IsVisibleProperty, new Binding("!IsExpanded"));

            var chevronExpanded = new PackIconLucide { Width = 10, Height = 10, Kind = PackIconLucideKind.ChevronDown };
            chevronGrid.Children.Add(chevronExpanded);
            chevronExpanded.Bind(IsVisibleProperty, new Binding("IsExpanded"));

            // Object type icon
            var typeIcon = new PackIconLucide();
            grid.Children.Add(typeIcon);
            Grid.SetColumn(typeIcon, 1);
            typeIcon.Width = 12;
            typeIcon.Height = 12;
            typeIcon.Margin = new Thickness(0, 0, 6, 0);
            typeIcon.VerticalAlignment = VerticalAlignment.Center;
            // The ElementTypeLabel text goes through the ObjectTypeToIcon resource to pick an icon
            // kind, and that resource is looked up once, when the row is built.
            typeIcon.Bind(PackIconLucide.KindProperty, new Binding("ElementTypeLabel")
            {
                Converter = this.FindResource("ObjectTypeToIcon") as IValueConverter
            });
            // The resource observable keeps the brush in step when the resource changes, for
            // example on a theme switch.
            typeIcon.Bind(TemplatedControl.ForegroundProperty, typeIcon.GetResourceObservable("DueTextFaintBrush"));

            // Object name
            var nameText = new TextBlock();
            grid.Children.Add(nameText);
            Grid.SetColumn(nameText, 2);
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            nameText.FontSize = 11.5;
            nameText.VerticalAlignment = VerticalAlignment.Center;
            nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("DueTextMutedBrush"));

            // Visibility button
            var visibilityButton = new Button();
            grid.Children.Add(visibilityButton);
            Grid.SetColumn(visibilityButton, 3);
            visibilityButton.Classes.Add("objectVisibilityBtn");
            // The row's own DataContext is the item, so the path starts at the list box's
            // DataContext to reach the command.
            visibilityButton.Bind(Button.CommandProperty, new Binding("DataContext.ToggleObjectVisibilityCommand") { Source = LayersListBox });
            // A pathless binding passes the row's item itself as the command parameter.
            visibilityButton.Bind(Button.CommandParameterProperty, new Binding());
            ToolTip.SetTip(visibilityButton, "Ocultar/mostrar objeto");

            var visibilityGrid = new Grid();
            visibilityButton.Content = visibilityGrid;

            var eyeIcon = new PackIconLucide { Width = 12, Height = 12, Kind = PackIconLucideKind.Eye };
            visibilityGrid.Children.Add(eyeIcon);
            eyeIcon.Bind(IsVisibleProperty, new Binding("IsVisible"));

            var eyeOffIcon = new PackIconLucide { Width = 12, Height = 12, Kind = PackIconLucideKind.EyeOff };
            visibilityGrid.Children.Add(eyeOffIcon);
            eyeOffIcon.Bind(IsVisibleProperty, new Binding("!IsVisible"));

            // Lock button
            var lockButton = new Button();
            grid.Children.Add(lockButton);
            Grid.SetColumn(lockButton, 4);
            lockButton.Classes.Add("objectVisibilityBtn");
            lockButton.Bind(Button.CommandProperty, new Binding("DataContext.ToggleObjectLockCommand") { Source = LayersListBox });
            lockButton.Bind(Button.CommandParameterProperty, new Binding());
            ToolTip.SetTip(lockButton, "Bloquear/desbloquear objeto");

            var lockGrid = new Grid();
            lockButton.Content = lockGrid;

            var lockedIcon = new PackIconLucide { Width = 12, Height = 12, Kind = PackIconLucideKind.Lock };
            lockGrid.Children.Add(lockedIcon);
            lockedIcon.Bind(TemplatedControl.ForegroundProperty, lockedIcon.GetResourceObservable("DueAmberBrush"));
            // The closed lock shows if the object or its parent is locked, so an unlocked child of
            // a locked group still shows locked. The false fallback covers an object with no
            // ParentObject.
            lockedIcon.Bind(IsVisibleProperty, new MultiBinding
            {
                Converter = BoolConverters.Or,
                Bindings =
                {
                    new Binding("IsLocked"),
                    new Binding("ParentObject.IsLocked") { FallbackValue = false }
                }
            });

            var unlockedIcon = new PackIconLucide { Width = 12, Height = 12, Kind = PackIconLucideKind.LockOpen };
            lockGrid.Children.Add(unlockedIcon);
            // This is the exact negation of the locked condition, so only one lock icon ever
            // shows. With no parent, the true fallback leaves the result to the object's own
            // IsLocked.
            unlockedIcon.Bind(IsVisibleProperty, new MultiBinding
            {
                Converter = BoolConverters.And,
                Bindings =
                {
                    new Binding("!IsLocked"),
                    new Binding("!ParentObject.IsLocked") { FallbackValue = true }
                }
            });

            return row;
        }
    }
}
