/*
 * Builds the Recraft plugin panel of the plugins page in code: a card with a header, a token entry
 * or disconnect control, a workspace-shortcut option, a prompt row and the list of this session's
 * generations, wrapped in a scroll viewer. Changing text, visibility, input and commands are tied
 * to the DataContext through string-path bindings (IsConnected, TokenInput, Prompt, IsBusy,
 * ErrorMessage, History, HasHistory and the commands), so the builder keeps no fields of its own.
 * Colours and corner radius come through DynamicResourceExtension and follow resource changes at
 * run time, while the list's panel and item visuals are delegated to shared plugin helpers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using DorleLix.Modules.Shared.Pages.Plugins.Recraft;
using IconPacks.Avalonia.Lucide;
using ReactiveUI;
using System;

namespace DorleLix.Modules.Shared.Pages.Plugins;

public partial class PluginsView
{
    /// <summary>
    /// Creates a fresh control tree on each call. The order in which blocks are added to
    /// cardContent near the end fixes their top-to-bottom order on screen, and the ScrollViewer
    /// wrapper lets a long generation history scroll instead of being clipped.
    /// </summary>
    private Control BuildRecraftSection()
    {
        // Header: icon, title, connection badge and description
        var titleIcon = new PackIconLucide
        {
            Width = 15,
            Height = 15,
            Kind = PackIconLucideKind.Sparkles,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Binding the foreground to the DueAccentBrush resource, rather than assigning a brush,
        // makes the icon pick up a new brush whenever that resource is replaced.
        titleIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DueAccentBrush"));

        var titleText = new TextBlock
        {
            Classes = { "sectionTitle" },
            Text = "Recraft AI"
        };

        var connectedText = new TextBlock
        {
            FontSize = 10,
            Foreground = Brushes.White
        };
        // StringFormat wraps the hint in the label text. For example, a hint of "xyz" displays as
        // "Conectado xyz".
        connectedText.Bind(TextBlock.TextProperty, new Binding("ConnectedTokenHint") { StringFormat = "Conectado {0}" });

        var connectedBadge = new Border
        {
            Padding = new Thickness(6, 1, 6, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = connectedText
        };
        // Background and corner radius both resolve from resources, so the badge shape and colour
        // follow the active theme.
        connectedBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("DueGreenBrush"));
        connectedBadge.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("RadiusSm"));
        // The badge shows on IsConnected alone. ConnectedTokenHint only fills its text.
        connectedBadge.Bind(Visual.IsVisibleProperty, new Binding("IsConnected"));

        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        titleRow.Children.Add(titleIcon);
        titleRow.Children.Add(titleText);
        titleRow.Children.Add(connectedBadge);

        var description = new TextBlock
        {
            Classes = { "pluginDesc" },
            Text = "Gere imagens vetoriais por texto (recraft.ai) e envie o resultado direto para a área de trabalho."
        };

        var headerInfo = new StackPanel { Spacing = 2 };
        // Column 0 of the header grid is the star column, so the title and description take all
        // the width left over after the Auto-sized token button in column 1.
        Grid.SetColumn(headerInfo, 0);
        headerInfo.Children.Add(titleRow);
        headerInfo.Children.Add(description);

        var tokenPageContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        tokenPageContent.Children.Add(new PackIconLucide
        {
            Width = 13,
            Height = 13,
            Kind = PackIconLucideKind.ExternalLink,
            VerticalAlignment = VerticalAlignment.Center
        });
        tokenPageContent.Children.Add(new TextBlock
        {
            Text = "Token da Recraft",
            VerticalAlignment = VerticalAlignment.Center
        });

        var tokenPageButton = new Button
        {
            Classes = { "grayLabel", "sm" },
            VerticalAlignment = VerticalAlignment.Top,
            Content = tokenPageContent
        };
        Grid.SetColumn(tokenPageButton, 1);
        // Clicking only runs OpenTokenPageCommand. The tooltip text below is a label and opens
        // nothing by itself.
        tokenPageButton.Bind(Button.CommandProperty, new Binding("OpenTokenPageCommand"));
        ToolTip.SetTip(tokenPageButton, "Obter/gerenciar o token em app.recraft.ai/profile/api");

        // "*,Auto" gives column 1 exactly the button's width and hands the rest to column 0.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(headerInfo);
        header.Children.Add(tokenPageButton);

        // Token input, shown while not connected
        var tokenBox = new TextBox
        {
            PasswordChar = '•',
            Watermark = "Cole aqui o token da sua conta Recraft"
        };
        Grid.SetColumn(tokenBox, 0);
        // TextBox.Text binds two-way by default, so the typed token reaches TokenInput. PasswordChar
        // masks only the display, and TokenInput still receives the full text.
        tokenBox.Bind(TextBox.TextProperty, new Binding("TokenInput"));

        var connectButton = new Button
        {
            Classes = { "primary", "sm" },
            Content = "Conectar"
        };
        Grid.SetColumn(connectButton, 1);
        connectButton.Bind(Button.CommandProperty, new Binding("ConnectCommand"));

        var tokenGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        tokenGrid.Children.Add(tokenBox);
        tokenGrid.Children.Add(connectButton);

        var tokenPanel = new StackPanel { Spacing = 8 };
        // The "!" prefix negates IsConnected, so this panel and disconnectPanel read the same flag
        // with opposite sense. Exactly one of them shows at a time.
        tokenPanel.Bind(Visual.IsVisibleProperty, new Binding("!IsConnected"));
        tokenPanel.Children.Add(new TextBlock
        {
            Classes = { "fieldLabel" },
            Text = "TOKEN DA API"
        });
        tokenPanel.Children.Add(tokenGrid);

        // Disconnect, shown while connected
        var disconnectButton = new Button
        {
            Classes = { "grayLabel", "sm" },
            Content = "Desconectar"
        };
        // DisconnectCommand is the only control here for leaving the connected state. Once
        // IsConnected turns false, the token entry reappears.
        disconnectButton.Bind(Button.CommandProperty, new Binding("DisconnectCommand"));

        var disconnectPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        // Visible on IsConnected, the reverse of tokenPanel, so the Desconectar button replaces
        // the token row rather than sitting beside it.
        disconnectPanel.Bind(Visual.IsVisibleProperty, new Binding("IsConnected"));
        disconnectPanel.Children.Add(disconnectButton);

        // Workspace shortcut option
        var shortcutCheckBox = new CheckBox
        {
            Content = "Mostrar botão de atalho na Área de Trabalho"
        };
        // The checkbox writes its state back to ShowWorkspaceButton, so toggling it changes the
        // view-model flag directly.
        shortcutCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("ShowWorkspaceButton") { Mode = BindingMode.TwoWay });
        // The tooltip and the hint below only describe the option. The checkbox itself just writes
        // ShowWorkspaceButton.
        ToolTip.SetTip(shortcutCheckBox, "Adiciona um botão na barra de arquivo da Área de Trabalho que abre um popup para gerar e inserir direto no documento.");

        // The 28-unit left margin indents the hint under the checkbox instead of aligning it with
        // the checkbox box.
        var shortcutHint = new TextBlock
        {
            Text = "Um botão de acesso rápido ao Recraft aparece na barra de arquivo (SvgView), ao lado de Novo/Carregar/Salvar. Ele abre um popup ali mesmo, sem sair da tela - a imagem gerada entra direto no documento aberto no canvas.",
            Margin = new Thickness(28, 0, 0, 0),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        shortcutHint.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DueTextMutedBrush"));

        var shortcutPanel = new StackPanel { Spacing = 6 };
        shortcutPanel.Children.Add(shortcutCheckBox);
        shortcutPanel.Children.Add(shortcutHint);

        var firstSeparator = new Rectangle { Height = 1 };
        firstSeparator.Bind(Shape.FillProperty, new DynamicResourceExtension("DueBorderBrush"));

        // Prompt and generation
        var promptBox = new TextBox
        {
            AcceptsReturn = false,
            Watermark = "Ex.: ícone minimalista de uma folha, estilo linha única"
        };
        Grid.SetColumn(promptBox, 0);
        // With AcceptsReturn false, Enter inserts no line break, so Prompt stays single-line. The
        // default two-way binding keeps Prompt updated as the user types.
        promptBox.Bind(TextBox.TextProperty, new Binding("Prompt"));

        var generateContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        generateContent.Children.Add(new PackIconLucide
        {
            Width = 13,
            Height = 13,
            Kind = PackIconLucideKind.WandSparkles,
            VerticalAlignment = VerticalAlignment.Center
        });
        generateContent.Children.Add(new TextBlock
        {
            Text = "Gerar",
            VerticalAlignment = VerticalAlignment.Center
        });

        var generateButton = new Button
        {
            Classes = { "primary", "sm" },
            Content = generateContent
        };
        Grid.SetColumn(generateButton, 1);
        // Generation starts only through GenerateCommand. This builder adds no key handler, so
        // pressing Enter in promptBox does not trigger it.
        generateButton.Bind(Button.CommandProperty, new Binding("GenerateCommand"));

        var promptGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        promptGrid.Children.Add(promptBox);
        promptGrid.Children.Add(generateButton);

        var generatingText = new TextBlock
        {
            Text = "Gerando com a Recraft...",
            FontSize = 12,
            FontStyle = FontStyle.Italic
        };
        generatingText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DueTextFaintBrush"));
        // While IsBusy is true this italic line shows below the prompt row. It hides again when
        // the flag drops.
        generatingText.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));

        var errorText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        errorText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DueRedBrush"));
        // IsNotNullOrEmpty hides the error line for both null and "", so ErrorMessage may be
        // cleared to either value. Text and visibility read the same property, so the line never
        // shows blank.
        errorText.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty });

        var promptPanel = new StackPanel { Spacing = 8 };
        promptPanel.Children.Add(new TextBlock
        {
            Classes = { "fieldLabel" },
            Text = "DESCREVA O QUE GERAR"
        });
        promptPanel.Children.Add(promptGrid);
        promptPanel.Children.Add(generatingText);
        promptPanel.Children.Add(errorText);

        var secondSeparator = new Rectangle { Height = 1 };
        secondSeparator.Bind(Shape.FillProperty, new DynamicResourceExtension("DueBorderBrush"));

        // Generations of this session
        var emptyText = new TextBlock
        {
            Text = "Nenhuma geração ainda - descreva algo acima e clique em Gerar.",
            FontSize = 12,
            FontStyle = FontStyle.Italic
        };
        emptyText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DueTextFaintBrush"));
        // The empty hint and generationsList read HasHistory with opposite sense. Only one of
        // them shows, and the list is hidden rather than rendered empty.
        emptyText.Bind(Visual.IsVisibleProperty, new Binding("!HasHistory"));

        // The FuncTemplate builds the items panel through the shared helper. The FuncDataTemplate
        // matches only RecraftGenerationItem items, and its lambda ignores both of its arguments,
        // so every matched item gets the same card layout, filled in through bindings against that
        // item.
        var generationsList = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Avalonia.Controls.Panel?>(() => BuildRecraftGenerationsPanel()),
            ItemTemplate = new FuncDataTemplate<RecraftGenerationItem>((_, _) => BuildRecraftGenerationItem())
        };
        // Items come from History. HasHistory, not the item count, decides whether the list or the
        // empty hint appears, so the view model must keep the two in step.
        generationsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("History"));
        generationsList.Bind(Visual.IsVisibleProperty, new Binding("HasHistory"));

        var generationsPanel = new StackPanel { Spacing = 10 };
        generationsPanel.Children.Add(new TextBlock
        {
            Classes = { "fieldLabel" },
            Text = "GERAÇÕES DESTA SESSÃO"
        });
        generationsPanel.Children.Add(emptyText);
        generationsPanel.Children.Add(generationsList);

        // Card
        var cardContent = new StackPanel { Spacing = 14 };
        // The header comes first, then whichever of tokenPanel or disconnectPanel is visible.
        // Hidden panels take no space in the StackPanel, so the 14-unit spacing does not leave a
        // gap for them.
        cardContent.Children.Add(header);
        cardContent.Children.Add(tokenPanel);
        cardContent.Children.Add(disconnectPanel);
        cardContent.Children.Add(shortcutPanel);
        cardContent.Children.Add(firstSeparator);
        cardContent.Children.Add(promptPanel);
        cardContent.Children.Add(secondSeparator);
        cardContent.Children.Add(generationsPanel);

        var card = new Border
        {
            Classes = { "card" },
            Margin = new Thickness(0, 0, 2, 0),
            Child = cardContent
        };

        // With Auto, the vertical scroll bar appears only when the card is taller than the
        // available height.
        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = card
        };
    }

    /// <summary>
    /// Supplies the generations list's items panel by returning whatever
    /// PluginTemplates.CriarPainelItens builds. The FuncTemplate above calls it when the
    /// ItemsControl needs a panel.
    /// </summary>
    private static Avalonia.Controls.Panel BuildRecraftGenerationsPanel() => PluginTemplates.CriarPainelItens();

    /// <summary>
    /// Each generation gets the shared plugin card from BuildPluginCard. Because ItemsControl gives
    /// each item's container that item as DataContext, the card's bindings resolve against the
    /// individual RecraftGenerationItem and not the section's view model.
    /// </summary>
    private Control BuildRecraftGenerationItem() => BuildPluginCard();
}
