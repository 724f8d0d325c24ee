/*
 * Builds the plugin list's item templates in code: a horizontal WrapPanel as the items panel and a
 * fixed-size card for each item. Each card takes its preview path and caption from the item
 * through bindings. Its button uses a command from the data context of the enclosing UserControl
 * and passes the item along. Brushes follow resource changes, but the corner radius is looked up
 * only once.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using IconPacks.Avalonia.Lucide;
using SvgImage = Avalonia.Svg.Skia.Svg;

namespace DorleLix.Modules.Shared.Pages.Plugins;

public partial class PluginsView
{
    /// <summary>
    /// Passed to each SVG preview as its base URI, so a relative LocalSvgPath resolves against this
    /// view's asset location.
    /// </summary>
    private static readonly Uri ViewUri = new("avares://DorleLix/Modules/Shared/Pages/Plugins/PluginsView.axaml");

    private static ITemplate<Avalonia.Controls.Panel?> CreatePluginsPanelTemplate() =>
        new FuncTemplate<Avalonia.Controls.Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// The item argument is ignored because the card reads the item only through bindings on its
    /// DataContext.
    /// </summary>
    private IDataTemplate CreatePluginTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildPluginCard());

    private void ApplySmallRadius(Border border)
    {
        // Looked up once when the card is built, so a later change to the resource does not reach
        // existing cards. If the key is missing or is not a CornerRadius, the border keeps its
        // default radius.
        if (this.TryFindResource("RadiusSm", out var radius) && radius is CornerRadius cornerRadius)
            border.CornerRadius = cornerRadius;
    }

    private Control BuildPluginCard()
    {
        var card = new Border();
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("DueInsetBrush"));
        ApplySmallRadius(card);
        card.Padding = new Thickness(10);
        card.Margin = new Thickness(0, 0, 10, 10);
        // A width of 160 minus 10 padding on each side leaves 140, the preview frame's width.
        card.Width = 160;

        var content = new StackPanel { Spacing = 8 };
        card.Child = content;

        var previewFrame = new Border { Background = Brushes.White };
        ApplySmallRadius(previewFrame);
        previewFrame.Width = 140;
        previewFrame.Height = 140;
        previewFrame.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(previewFrame);

        var preview = new SvgImage(ViewUri);
        preview.Bind(SvgImage.PathProperty, new Binding("LocalSvgPath"));
        preview.Stretch = Stretch.Uniform;
        preview.Margin = new Thickness(6);
        previewFrame.Child = preview;

        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Prompt"));
        name.FontSize = 11;
        name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DueTextBrush"));
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        // With wrapping on, a long prompt shows at most two lines, and the second ends in an
        // ellipsis.
        name.MaxLines = 2;
        name.TextWrapping = TextWrapping.Wrap;
        content.Children.Add(name);

        var useButton = new Button();
        useButton.Classes.Add("soft");
        useButton.Classes.Add("sm");
        useButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        useButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        // The card's DataContext is the plugin item, so the command is read from the DataContext
        // of the nearest UserControl ancestor.
        useButton.Bind(Button.CommandProperty, new Binding("DataContext.Recraft.SendToWorkspaceCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // A binding with no path yields the DataContext itself, so the command receives the plugin
        // item.
        useButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(useButton, "Abrir na área de trabalho como um novo arquivo");
        content.Children.Add(useButton);

        var buttonContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        useButton.Content = buttonContent;

        buttonContent.Children.Add(new PackIconLucide
        {
            Width = 12,
            Height = 12,
            Kind = PackIconLucideKind.SquareArrowOutUpRight,
            VerticalAlignment = VerticalAlignment.Center
        });

        buttonContent.Children.Add(new TextBlock
        {
            Text = "Usar",
            VerticalAlignment = VerticalAlignment.Center
        });

        return card;
    }
}
