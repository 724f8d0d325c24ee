/*
 * Builds the layer panel of the SVG layer manager in code, on top of the list box and row template
 * loaded from markup. InitializeComponent loads the markup, detaches its content, registers the
 * converters and the data templates for workspace objects and layers, adds the styles, and only
 * then builds the panel tree inside a fresh NameScope. The panel is a collapsible side panel
 * holding a three-row grid: toolbar, column headers, and a shared last row where the empty
 * placeholder, the drop-insertion overlay and the scrolling layer list overlap. Most parts switch
 * visibility on the HasLayers binding, and every binding path, including the command names,
 * resolves against the control's DataContext, except the pulse and power headers, which read
 * MachineFeatures.Instance.
 */
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using DorleLix.Modules.Shared.Converters;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.Utils;
using IconPacks.Avalonia.Lucide;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Components.SvgLayerManager;

public partial class SvgLayerManager
{
    /// <summary>
    /// Overlay canvas and insertion marker for drag-and-drop, both created in BuildPanel and
    /// registered there under these same names; the line starts hidden inside the overlay.
    /// </summary>
    private Canvas DropInsertLayer;
    private Rectangle DropInsertLine;

    /// <summary>
    /// Order matters here: resources and templates are added before BuildPanel runs, and the scope
    /// is attached only after BuildPanel has registered its three names; Complete marks it
    /// finished, so any further registration belongs inside BuildPanel.
    /// </summary>
    private void InitializeComponent()
    {
        // The layer list (LayersListBox) and its row template come from the markup; the panel
        // around it is built here, so the list leaves the markup's content for the panel.
        InitializeComponent(loadXaml: true);
        Content = null;

        Resources.Add("ModeToGeometry", BuildModeToGeometry());
        Resources.Add("ModeToColorConverter", BuildModeToColorConverter());
        Resources.Add("ModeIsFill", BuildModeIsFill());
        Resources.Add("RasterConverter", BuildRasterConverter());
        Resources.Add("ObjectTypeToIcon", BuildObjectTypeToIcon());
        Resources.Add("ModeSupportsPasses", BuildModeSupportsPasses());

        DataTemplates.Add(new FuncDataTemplate<SvgWorkspaceObject>((_, _) => BuildObjectTemplate()));
        DataTemplates.Add(new FuncDataTemplate<SvgWorkspaceLayer>((_, _) => BuildLayerTemplate()));

        AddStyles();

        var nameScope = new NameScope();
        Content = BuildPanel(nameScope);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Wraps a resource key so setters and bindings look it up at runtime through the resource
    /// tree, which lets theme brushes and radii change without rebuilding the panel; the result is
    /// passed to both Setter and Bind.
    /// </summary>
    private static DynamicResourceExtension Dynamic(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// Registers every style the panel uses on this control's own Styles. Selectors that start with
    /// the layerPopover class reach only controls nested under an element carrying that class,
    /// while the rest match anywhere below this control.
    /// </summary>
    private void AddStyles()
    {
        // One Hand cursor is shared by the layerHeaderRow setter; the objectRow style further down
        // creates its own.
        var hand = new Cursor(StandardCursorType.Hand);

        // Popover steppers and combo boxes share the 30 px height so fields line up in a row; font
        // sizes differ slightly (12 and 12.5).
        Styles.Add(new Style(x => x.Class("layerPopover").Descendant().OfType<NumericUpDown>().Class("stepper"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 30d),
                new Setter(TemplatedControl.FontSizeProperty, 12d)
            }
        });
        Styles.Add(new Style(x => x.Class("layerPopover").Descendant().OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 30d),
                new Setter(TemplatedControl.FontSizeProperty, 12.5),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 0, 8, 0))
            }
        });
        Styles.Add(new Style(x => x.Class("layerPopover").Descendant().OfType<TextBlock>().Class("fieldLabel"))
        {
            Setters = { new Setter(TextBlock.FontSizeProperty, 11d) }
        });
        Styles.Add(new Style(x => x.Class("layerPopover").Descendant().OfType<StackPanel>().Class("field"))
        {
            Setters = { new Setter(StackPanel.SpacingProperty, 5d) }
        });
        Styles.Add(new Style(x => x.Class("layerPopover").Descendant().OfType<Button>().Class("icon"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 26d),
                new Setter(Layoutable.HeightProperty, 26d)
            }
        });
        // A disabled icon button in a popover is styled twice: this selector fills the
        // ContentPresenter inside the button's template with the inset background and border, and
        // the next one fades the whole button to 45% opacity.
        Styles.Add(new Style(x => x.Class("layerPopover").Descendant().OfType<Button>().Class("icon").Class(":disabled").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Dynamic("DueInsetBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, Dynamic("DueBorderBrush"))
            }
        });
        Styles.Add(new Style(x => x.Class("layerPopover").Descendant().OfType<Button>().Class("icon").Class(":disabled"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.45) }
        });

        // Toolbar buttons are 28 px squares with no padding or border and a muted foreground. On
        // hover the background goes on the template's ContentPresenter, not on the button itself,
        // and the text brightens; disabled buttons, for example when a bound command cannot run,
        // fade to 35%.
        Styles.Add(new Style(x => x.OfType<Button>().Class("layerToolbarBtn"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 28d),
                new Setter(Layoutable.HeightProperty, 28d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, Dynamic("RadiusSm")),
                new Setter(TemplatedControl.ForegroundProperty, Dynamic("DueTextMutedBrush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("layerToolbarBtn").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Dynamic("DueInsetBrush")) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("layerToolbarBtn").Class(":pointerover"))
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, Dynamic("DueTextBrush")) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("layerToolbarBtn").Class(":disabled"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.35) }
        });

        // The chevron toggle is a 20 px square with centered content.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("chevronToggle"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 20d),
                new Setter(Layoutable.HeightProperty, 20d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.ForegroundProperty, Dynamic("DueTextFaintBrush")),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("chevronToggle").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Dynamic("DueInsetBrush")) }
        });
        // A checked chevron keeps a transparent background so it does not look pressed. The next
        // rule matches the same presenter when the toggle is also hovered and comes later in the
        // collection, so the hover tint still shows over a checked toggle.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("chevronToggle").Class(":checked").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
        });
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("chevronToggle").Class(":checked").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Dynamic("DueInsetBrush")) }
        });
        // The checked state restates the faint foreground, so checking the toggle changes nothing
        // but the chevron it shows.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("chevronToggle").Class(":checked"))
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, Dynamic("DueTextFaintBrush")) }
        });

        // The per-object visibility button has the same 20 px shape as the chevron toggle and
        // brightens on hover, but has no checked state.
        Styles.Add(new Style(x => x.OfType<Button>().Class("objectVisibilityBtn"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 20d),
                new Setter(Layoutable.HeightProperty, 20d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.ForegroundProperty, Dynamic("DueTextFaintBrush")),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("objectVisibilityBtn").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Dynamic("DueInsetBrush")) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("objectVisibilityBtn").Class(":pointerover"))
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, Dynamic("DueTextBrush")) }
        });

        // The list paints no background of its own, so the panel's surface shows through between
        // rows.
        Styles.Add(new Style(x => x.OfType<ItemsControl>().Class("layerList"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent) }
        });
        // The rows carry their own padding: the theme's item padding would set them off the
        // column headers and leave the layer name no room in the panel.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("layerList").Child().OfType<ListBoxItem>())
        {
            Setters = { new Setter(TemplatedControl.PaddingProperty, new Thickness(0)) }
        });

        // Layer header rows get 3 px of vertical padding and a hand cursor. Unlike :pointerover,
        // "selected" and "dropTarget" are plain classes with no colon, so they take effect only
        // when code adds them to the row's Classes.
        Styles.Add(new Style(x => x.OfType<Border>().Class("layerHeaderRow"))
        {
            Setters =
            {
                new Setter(InputElement.CursorProperty, hand),
                new Setter(Decorator.PaddingProperty, new Thickness(0, 3, 0, 3)),
                new Setter(Border.CornerRadiusProperty, Dynamic("RadiusSm")),
                new Setter(Border.BackgroundProperty, Brushes.Transparent)
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("layerHeaderRow").Class(":pointerover"))
        {
            Setters = { new Setter(Border.BackgroundProperty, Dynamic("DueInsetBrush")) }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("layerHeaderRow").Class("selected"))
        {
            Setters = { new Setter(Border.BackgroundProperty, Dynamic("DueAccentTintBrush")) }
        });
        // A drop target keeps the selection tint and adds a 2 px inset accent ring drawn as a box
        // shadow, so the ring takes no layout space and the row does not shift while dragging.
        Styles.Add(new Style(x => x.OfType<Border>().Class("layerHeaderRow").Class("dropTarget"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Dynamic("DueAccentTintBrush")),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("inset 0 0 0 2 #009ee2"))
            }
        });

        // Object rows repeat the header row states (hover, selected, dropTarget) but set no
        // padding.
        Styles.Add(new Style(x => x.OfType<Border>().Class("objectRow"))
        {
            Setters =
            {
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(Border.CornerRadiusProperty, Dynamic("RadiusSm")),
                new Setter(Border.BackgroundProperty, Brushes.Transparent)
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("objectRow").Class(":pointerover"))
        {
            Setters = { new Setter(Border.BackgroundProperty, Dynamic("DueInsetBrush")) }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("objectRow").Class("selected"))
        {
            Setters = { new Setter(Border.BackgroundProperty, Dynamic("DueAccentTintBrush")) }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("objectRow").Class("dropTarget"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Dynamic("DueAccentTintBrush")),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("inset 0 0 0 2 #009ee2"))
            }
        });
    }

    /// <summary>
    /// Builds the visible tree and registers the named parts in the scope that InitializeComponent
    /// attaches afterwards. The list box is created by the markup; here it only gets its class,
    /// items source, drop flag and items panel before it is placed in the scroll viewer.
    /// </summary>
    private Control BuildPanel(NameScope nameScope)
    {
        var panel = new CollapsibleSidePanel.CollapsibleSidePanel
        {
            Header = "CAMADAS DO TRABALHO",
            ContentPadding = new Thickness(8),
            // The workspace's 320 px side column less its 8 px right margin.
            PanelWidth = 312
        };

        // The count reads Layers.Count from the DataContext, so it follows the collection as
        // layers are added or removed.
        var countText = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
        countText.Classes.Add("mono");
        countText.Bind(TextBlock.TextProperty, new Binding("Layers.Count"));
        countText.Bind(TextBlock.ForegroundProperty, Dynamic("DueTextMutedBrush"));

        // A corner radius of 999, far above the pill's height, rounds both ends fully whatever the
        // count's width.
        var countPill = new Border
        {
            CornerRadius = new CornerRadius(999),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 3, 8, 3),
            Child = countText
        };
        countPill.Bind(Border.BackgroundProperty, Dynamic("DueInsetBrush"));
        countPill.Bind(Border.BorderBrushProperty, Dynamic("DueBorderBrush"));
        countPill.Bind(Visual.IsVisibleProperty, new Binding("HasLayers"));
        panel.HeaderExtra = countPill;

        // Rows are toolbar (Auto), headers (Auto) and list (*). Row 2 is shared: the placeholder
        // binds to !HasLayers while the overlay and the scroll viewer bind to HasLayers, so either
        // the empty state or the list shows, never both.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        panel.PanelContent = root;

        root.Children.Add(BuildToolbar());
        root.Children.Add(BuildColumnHeaders());
        root.Children.Add(BuildEmptyPlaceholder());

        // The marker is 2 px tall with 1 px corner radii, giving a rounded bar; no width or
        // position is set here, and it stays hidden until something makes it visible.
        DropInsertLine = new Rectangle
        {
            Name = "DropInsertLine",
            Height = 2,
            RadiusX = 1,
            RadiusY = 1,
            IsVisible = false
        };
        DropInsertLine.Bind(Shape.FillProperty, Dynamic("DueAccentBrush"));

        // The overlay sits in the same cell as the scroll viewer, and ZIndex 1 draws it above the
        // list. IsHitTestVisible false lets pointer and drag events pass through to the list
        // underneath, and ClipToBounds keeps the marker from drawing outside the list area.
        DropInsertLayer = new Canvas
        {
            Name = "DropInsertLayer",
            IsHitTestVisible = false,
            ClipToBounds = true,
            ZIndex = 1
        };
        Grid.SetRow(DropInsertLayer, 2);
        DropInsertLayer.Bind(Visual.IsVisibleProperty, new Binding("HasLayers"));
        DropInsertLayer.Children.Add(DropInsertLine);
        nameScope.Register("DropInsertLayer", DropInsertLayer);
        nameScope.Register("DropInsertLine", DropInsertLine);
        root.Children.Add(DropInsertLayer);

        // The layerList class ties the list to the transparent-background and zero-item-padding
        // styles. AllowDrop makes the list receive drag-and-drop events.
        LayersListBox.Classes.Add("layerList");
        LayersListBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Layers"));
        DragDrop.SetAllowDrop(LayersListBox, true);
        LayersListBox.ItemsPanel = new FuncTemplate<Panel>(BuildLayersItemsPanel);
        nameScope.Register("LayersListBox", LayersListBox);

        // Past 420 px the list scrolls instead of growing, and the scroll bar appears only when
        // the content overflows.
        var scrollViewer = new ScrollViewer
        {
            MaxHeight = 420,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = LayersListBox
        };
        Grid.SetRow(scrollViewer, 2);
        scrollViewer.Bind(Visual.IsVisibleProperty, new Binding("HasLayers"));
        root.Children.Add(scrollViewer);

        return panel;
    }

    /// <summary>
    /// Left group holds the layer actions, right group the list-view actions. Each button's command
    /// is bound by name on the DataContext, so a command that cannot run leaves its button disabled
    /// and faded by the layerToolbarBtn disabled style.
    /// </summary>
    private static Control BuildToolbar()
    {
        var toolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 8)
        };
        Grid.SetRow(toolbar, 0);
        toolbar.Bind(Visual.IsVisibleProperty, new Binding("HasLayers"));

        var layerActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        Grid.SetColumn(layerActions, 0);
        layerActions.Children.Add(CreateToolbarButton("AddLayerCommand", "Nova camada", CreateIcon(PackIconLucideKind.FolderPlus)));
        layerActions.Children.Add(CreateToolbarButton("MoveSelectionUpCommand", "Mover para cima (camada ou objeto selecionado)", CreateIcon(PackIconLucideKind.ChevronUp)));
        layerActions.Children.Add(CreateToolbarButton("MoveSelectionDownCommand", "Mover para baixo (camada ou objeto selecionado)", CreateIcon(PackIconLucideKind.ChevronDown)));
        layerActions.Children.Add(CreateToolbarButton("DeleteSelectedLayerCommand", "Excluir camada", CreateIcon(PackIconLucideKind.Trash2)));
        toolbar.Children.Add(layerActions);

        var listActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        Grid.SetColumn(listActions, 1);

        // Both icons are stacked in one grid cell and bound to ShowObjects with opposite sense, so
        // the button shows the icon for the current state.
        var objectsShownIcon = CreateIcon(PackIconLucideKind.ListTree);
        objectsShownIcon.Bind(Visual.IsVisibleProperty, new Binding("ShowObjects"));
        var objectsHiddenIcon = CreateIcon(PackIconLucideKind.ListCollapse);
        objectsHiddenIcon.Bind(Visual.IsVisibleProperty, new Binding("!ShowObjects"));
        var visibilityIcons = new Grid();
        visibilityIcons.Children.Add(objectsShownIcon);
        visibilityIcons.Children.Add(objectsHiddenIcon);

        listActions.Children.Add(CreateToolbarButton("ToggleShowObjectsCommand", "Mostrar/ocultar os objetos na lista de camadas (não afeta a área de trabalho)", visibilityIcons));
        listActions.Children.Add(CreateToolbarButton("RenumberLayersCommand", "Reiniciar a numeração das camadas (1, 2, 3...)", CreateIcon(PackIconLucideKind.ListOrdered)));
        toolbar.Children.Add(listActions);

        return toolbar;
    }

    /// <summary>
    /// The fixed columns take 218 px and the seven 6 px gaps another 42, so the star name column
    /// gets whatever width is left after 260 px. Only columns 1 to 3 get header text; the other
    /// columns stay empty.
    /// </summary>
    private static Control BuildColumnHeaders()
    {
        var headers = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("20,*,44,40,22,48,22,22"),
            ColumnSpacing = 6,
            Margin = new Thickness(0, 0, 0, 4)
        };
        Grid.SetRow(headers, 1);
        headers.Bind(Visual.IsVisibleProperty, new Binding("HasLayers"));

        headers.Children.Add(CreateColumnHeader("CAM.", 1, "Camada", false));

        // Power and pulse-width headers share column 2 and bind to UsesPulseWidth with opposite
        // sense, so exactly one of them shows for the current machine.
        var powerHeader = CreateColumnHeader("POT.", 2, "Potência", true);
        powerHeader.Bind(Visual.IsVisibleProperty, new Binding("!UsesPulseWidth") { Source = MachineFeatures.Instance });
        headers.Children.Add(powerHeader);

        var pulseHeader = CreateColumnHeader("PUL.", 2, "Largura do pulso (µs)", true);
        pulseHeader.Bind(Visual.IsVisibleProperty, new Binding("UsesPulseWidth") { Source = MachineFeatures.Instance });
        headers.Children.Add(pulseHeader);

        headers.Children.Add(CreateColumnHeader("VEL.", 3, "Velocidade", true));

        return headers;
    }

    /// <summary>
    /// The empty state is a dashed frame (4 px dash, 4 px gap) with 14 px corner radii, at least
    /// 120 px tall, with a centered message in the faint brush.
    /// </summary>
    private static Control BuildEmptyPlaceholder()
    {
        var placeholder = new Panel { MinHeight = 120 };
        Grid.SetRow(placeholder, 2);
        placeholder.Bind(Visual.IsVisibleProperty, new Binding("!HasLayers"));

        var frame = new Rectangle
        {
            StrokeThickness = 1,
            StrokeDashArray = new AvaloniaList<double> { 4, 4 },
            RadiusX = 14,
            RadiusY = 14,
            Fill = Brushes.Transparent
        };
        frame.Bind(Shape.StrokeProperty, Dynamic("DueBorderStrongBrush"));
        placeholder.Children.Add(frame);

        var message = new TextBlock
        {
            Text = "NENHUM ARQUIVO CARREGADO",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11
        };
        message.Classes.Add("mono");
        message.Bind(TextBlock.ForegroundProperty, Dynamic("DueTextFaintBrush"));
        placeholder.Children.Add(message);

        return placeholder;
    }

    /// <summary>
    /// commandPath is a binding path on the DataContext, not a command object, so a missing command
    /// leaves the button unbound rather than failing here. content may be any control; the
    /// ShowObjects toggle passes a two-icon grid.
    /// </summary>
    private static Button CreateToolbarButton(string commandPath, string tip, object content)
    {
        var button = new Button { Content = content };
        button.Classes.Add("layerToolbarBtn");
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// Every toolbar icon is 15 px square, inside the 28 px button set by the layerToolbarBtn
    /// style.
    /// </summary>
    private static PackIconLucide CreateIcon(PackIconLucideKind kind)
    {
        return new PackIconLucide { Width = 15, Height = 15, Kind = kind };
    }

    /// <summary>
    /// Only centered headers sit over the numeric columns; the layer header stays left-aligned over
    /// the name column.
    /// </summary>
    private static TextBlock CreateColumnHeader(string text, int column, string tip, bool centered)
    {
        var header = new TextBlock { Text = text, FontSize = 10 };
        header.Classes.Add("mono");
        if (centered)
        {
            header.HorizontalAlignment = HorizontalAlignment.Center;
        }
        header.Bind(TextBlock.ForegroundProperty, Dynamic("DueTextFaintBrush"));
        ToolTip.SetTip(header, tip);
        Grid.SetColumn(header, column);
        return header;
    }

    /// <summary>
    /// These converters are registered in InitializeComponent under the resource keys that the
    /// markup row template can look up.
    /// </summary>
    private static IValueConverter BuildModeToGeometry() => new GcodeModeToGeometryConverter();

    private static IValueConverter BuildModeToColorConverter() => new GcodeModeToColorConverter();

    private static IValueConverter BuildModeIsFill() => new GcodeModeIsFillConverter();

    private static IValueConverter BuildRasterConverter() => new Cartesian.Converters.RasterResolutionConverter();

    private static IValueConverter BuildModeSupportsPasses() => new GcodeModeSupportsPassesConverter();

    /// <summary>
    /// Ícone do tipo do objeto na lista, pelo rótulo do tipo (grupo, imagem, texto); as demais
    /// formas são traçados.
    /// </summary>
    private static IValueConverter BuildObjectTypeToIcon() =>
        new FuncValueConverter<object?, PackIconLucideKind>(type => type?.ToString() switch
        {
            "Grupo" => PackIconLucideKind.Folder,
            "Imagem" => PackIconLucideKind.Image,
            "Texto" => PackIconLucideKind.PenLine,
            _ => PackIconLucideKind.Spline
        });

    /// <summary>
    /// The SvgWorkspaceObject data template ignores its arguments and calls this once per use. It
    /// builds a new control each time, and the row's bindings take their values from the object set
    /// as its DataContext.
    /// </summary>
    private Control BuildObjectTemplate() => BuildObjectRow();

    /// <summary>A layer outside the list gets the same row as the list's item template.</summary>
    private Control BuildLayerTemplate() => LayersListBox.ItemTemplate!.Build(null)!;

    /// <summary>A new VirtualizingStackPanel each time, so only visible layer rows get containers.</summary>
    private static Panel BuildLayersItemsPanel() => new VirtualizingStackPanel();
}
