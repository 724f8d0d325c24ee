/*
 * Builds the plugins page's whole visual tree in code instead of XAML markup, and registers the
 * data templates and styles it relies on. The root panel stacks two layers, a "coming soon" notice
 * and the plugins area; bindings on IsPluginsEnabled and its negation keep only one of them
 * visible. Inside the plugins area, IsGalleryVisible switches between the searchable catalog and a
 * host for the selected plugin. The string bindings resolve against the view's DataContext, so the
 * view model must expose the named properties and commands, such as SearchText, FilteredCatalog,
 * HasResults, ReloadCommand, BackToGalleryCommand and SelectedPagina.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using Avalonia.Styling;
using DorleLix.Modules.Shared.Pages.Plugins.Recraft;
using IconPacks.Avalonia.Lucide;

namespace DorleLix.Modules.Shared.Pages.Plugins;

public partial class PluginsView
{
    /// <summary>
    /// The two DataTemplates let the active-plugin host render whichever view model SelectedPagina
    /// holds. A RecraftPluginViewModel gets the Recraft section and a ScriptPluginViewModel gets a
    /// ScriptPluginView. The lambdas ignore their item and name-scope arguments, so the built view
    /// gets its data from the DataContext the presenter hands it.
    /// </summary>
    private void InitializeComponent()
    {
        AddStyles();

        DataTemplates.Add(new FuncDataTemplate<RecraftPluginViewModel>((_, _) => BuildRecraftPluginView()));
        DataTemplates.Add(new FuncDataTemplate<ScriptPluginViewModel>((_, _) => BuildScriptPluginView()));

        var root = new Avalonia.Controls.Panel();
        root.Bind(Avalonia.Controls.Panel.BackgroundProperty, new DynamicResourceExtension("DueBgBrush"));
        root.Children.Add(BuildComingSoon());
        root.Children.Add(BuildPluginsArea());
        Content = root;
    }

    /// <summary>
    /// Adds styles to this view's Styles collection, so they reach descendants that carry the
    /// "pluginDesc" or "pluginCard" class, including the cards built for catalog entries.
    /// </summary>
    private void AddStyles()
    {
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("pluginDesc"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("DueTextFaintBrush")),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)
            }
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("pluginCard"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("DueCardBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("DueBorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, Application.Current?.FindResource("RadiusMd")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)
            }
        });

        // While the pointer is over a card, this puts the card brush back on the button template's
        // ContentPresenter. Hover feedback then comes only from the accent border set by the next
        // style, not from a changed fill.
        Styles.Add(new Style(x => x.OfType<Button>().Class("pluginCard").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("DueCardBrush"))
            }
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("pluginCard").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("DueAccentBrush"))
            }
        });
    }

    /// <summary>
    /// Both the coming-soon screen and the catalog call this, and each call returns a new panel,
    /// because one control instance can only sit under a single parent.
    /// </summary>
    private static StackPanel BuildHeader()
    {
        var header = new StackPanel { Spacing = 2 };

        var title = new TextBlock { FontSize = 18, Text = "Plugins" };
        title.Classes.Add("sectionTitle");
        header.Children.Add(title);

        var description = new TextBlock
        {
            Text = "Ferramentas que geram desenho e integrações que você liga com sua própria conta."
        };
        description.Classes.Add("pluginDesc");
        header.Children.Add(description);

        return header;
    }

    /// <summary>
    /// Shown only while IsPluginsEnabled is false, in place of the plugins area.
    /// </summary>
    private static ScrollViewer BuildComingSoon()
    {
        var scrollViewer = new ScrollViewer();
        scrollViewer.Bind(Visual.IsVisibleProperty, new Binding("!IsPluginsEnabled"));

        var content = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 20),
            Spacing = 16
        };
        scrollViewer.Content = content;

        content.Children.Add(BuildHeader());

        var notice = new StackPanel
        {
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 48, 0, 0)
        };
        content.Children.Add(notice);

        // A CornerRadius of 999 on a 60x60 border exceeds half its size, so the badge renders as a
        // circle around the puzzle icon.
        var badge = new Border
        {
            Width = 60,
            Height = 60,
            CornerRadius = new CornerRadius(999),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("DueAccentTintBrush"));

        var badgeIcon = new PackIconLucide
        {
            Width = 26,
            Height = 26,
            Kind = PackIconLucideKind.Puzzle,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        badgeIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DueAccentBrush"));
        badge.Child = badgeIcon;
        notice.Children.Add(badge);

        var soonTitle = new TextBlock
        {
            FontSize = 18,
            Text = "Em breve!",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        soonTitle.Classes.Add("sectionTitle");
        notice.Children.Add(soonTitle);

        var soonDescription = new TextBlock
        {
            TextAlignment = TextAlignment.Center,
            MaxWidth = 360,
            HorizontalAlignment = HorizontalAlignment.Center,
            Text = "Os plugins ainda estão em teste interno e chegam para todo mundo em breve."
        };
        soonDescription.Classes.Add("pluginDesc");
        notice.Children.Add(soonDescription);

        return scrollViewer;
    }

    /// <summary>
    /// The catalog and the active-plugin grid overlap in this panel. Their opposite
    /// IsGalleryVisible bindings show one at a time, and the whole area hides when IsPluginsEnabled
    /// is false.
    /// </summary>
    private static Avalonia.Controls.Panel BuildPluginsArea()
    {
        var area = new Avalonia.Controls.Panel();
        area.Bind(Visual.IsVisibleProperty, new Binding("IsPluginsEnabled"));
        area.Children.Add(BuildCatalog());
        area.Children.Add(BuildActivePlugin());
        return area;
    }

    private static ScrollViewer BuildCatalog()
    {
        var scrollViewer = new ScrollViewer();
        scrollViewer.Bind(Visual.IsVisibleProperty, new Binding("IsGalleryVisible"));

        var content = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 20),
            Spacing = 16
        };
        scrollViewer.Content = content;

        content.Children.Add(BuildHeader());

        // A fixed 360-wide column holds the search field and an Auto column holds the reload
        // button, with 10 units of spacing between them.
        var toolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("360,Auto"),
            ColumnSpacing = 10,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        content.Children.Add(toolbar);

        var search = new StackPanel { Spacing = 8 };
        Grid.SetColumn(search, 0);
        toolbar.Children.Add(search);

        var searchLabel = new TextBlock { Text = "BUSCAR" };
        searchLabel.Classes.Add("fieldLabel");
        search.Children.Add(searchLabel);

        var searchBox = new TextBox { Watermark = "Buscar por nome ou descrição..." };
        // Typing updates SearchText on the view model. FilteredCatalog and HasResults, bound
        // below, are expected to change in response.
        searchBox.Bind(TextBox.TextProperty, new Binding("SearchText"));
        search.Children.Add(searchBox);

        // Bottom alignment lines the button up with the search box rather than with the "BUSCAR"
        // label stacked above it.
        var reloadButton = new Button { VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetColumn(reloadButton, 1);
        reloadButton.Classes.Add("grayLabel");
        reloadButton.Classes.Add("sm");
        reloadButton.Bind(Button.CommandProperty, new Binding("ReloadCommand"));
        ToolTip.SetTip(reloadButton, "Reler os plugins do disco - use depois de editar um plugin em desenvolvimento");
        reloadButton.Content = BuildIconLabel(PackIconLucideKind.RefreshCw, "Recarregar");
        toolbar.Children.Add(reloadButton);

        var emptyText = new TextBlock
        {
            Text = "Nenhum plugin encontrado para a busca.",
            FontSize = 12,
            FontStyle = FontStyle.Italic
        };
        emptyText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DueTextFaintBrush"));
        // The italic notice appears only when HasResults is false, so an empty search result is
        // not just a blank area.
        emptyText.Bind(Visual.IsVisibleProperty, new Binding("!HasResults"));
        content.Children.Add(emptyText);

        // Each catalog entry becomes a card from PluginTemplates.CriarCartao, laid out in the
        // panel from PluginTemplates.CriarPainelItens. The card's bindings see the
        // PluginCatalogEntry as their DataContext.
        var catalog = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Avalonia.Controls.Panel?>(BuildCatalogItemsPanel),
            ItemTemplate = new FuncDataTemplate<PluginCatalogEntry>((_, _) => BuildCatalogEntryCard())
        };
        catalog.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilteredCatalog"));
        content.Children.Add(catalog);

        return scrollViewer;
    }

    /// <summary>
    /// Shown when IsGalleryVisible is false. Row 0 holds the back button and the star row gives the
    /// plugin's own view the rest of the height.
    /// </summary>
    private static Grid BuildActivePlugin()
    {
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(24, 20, 24, 20)
        };
        grid.Bind(Visual.IsVisibleProperty, new Binding("!IsGalleryVisible"));

        var backButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 14)
        };
        Grid.SetRow(backButton, 0);
        backButton.Classes.Add("grayLabel");
        backButton.Classes.Add("sm");
        backButton.Bind(Button.CommandProperty, new Binding("BackToGalleryCommand"));
        backButton.Content = BuildIconLabel(PackIconLucideKind.ArrowLeft, "Plugins");
        grid.Children.Add(backButton);

        var pluginHost = new ContentControl();
        Grid.SetRow(pluginHost, 1);
        // The content is a view model, not a control, so the DataTemplates registered in
        // InitializeComponent decide which view is built for it.
        pluginHost.Bind(ContentControl.ContentProperty, new Binding("SelectedPagina"));
        grid.Children.Add(pluginHost);

        return grid;
    }

    /// <summary>
    /// Builds the icon-plus-text content used by the reload and back buttons. The 13x13 icon and
    /// the text are centred vertically, 6 units apart.
    /// </summary>
    private static StackPanel BuildIconLabel(PackIconLucideKind kind, string text)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        panel.Children.Add(new PackIconLucide
        {
            Width = 13,
            Height = 13,
            Kind = kind,
            VerticalAlignment = VerticalAlignment.Center
        });

        panel.Children.Add(new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        });

        return panel;
    }

    /// <summary>
    /// Wraps PluginTemplates.CriarPainelItens so it can be passed as the FuncTemplate that supplies
    /// the catalog's items panel.
    /// </summary>
    private static Avalonia.Controls.Panel? BuildCatalogItemsPanel() => PluginTemplates.CriarPainelItens();

    private static Control BuildCatalogEntryCard() => PluginTemplates.CriarCartao();

    /// <summary>
    /// Runs for each Recraft view model the host displays and returns whatever BuildRecraftSection
    /// produces.
    /// </summary>
    private Control BuildRecraftPluginView() => BuildRecraftSection();

    /// <summary>
    /// Creates a new ScriptPluginView each time the template is applied. Its data comes from the
    /// DataContext, since the template ignores the item.
    /// </summary>
    private static Control BuildScriptPluginView() => new ScriptPluginView();
}
