/*
 * Builds in code the Avalonia controls for a plugin list: a horizontal WrapPanel that holds the
 * items, and one clickable card per item. Each card is a Button whose command comes from
 * OpenPluginCommand on the DataContext of the nearest enclosing UserControl, with the item itself
 * passed as the parameter. The card shows a coloured banner with an icon, then a title with a
 * "dev" badge and a trimmed description, all bound to the item's properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.ReactiveUI;
using DorleLix.Modules.Shared.Pages.Plugins;
using IconPacks.Avalonia.Lucide;

namespace DorleLix.Modules.Shared.Pages.Plugins;

public partial class PluginsView
{
    internal static class PluginTemplates
    {
        /// <summary>
        /// Cards flow left to right and wrap to a new row when space runs out; each card takes 376
        /// units of width (360 plus its 16 right margin).
        /// </summary>
        public static Avalonia.Controls.Panel CriarPainelItens()
        {
            return new WrapPanel
            {
                Orientation = Orientation.Horizontal
            };
        }

        public static Control CriarCartao()
        {
            var branco = new ImmutableSolidColorBrush(Colors.White);

            // The fixed width and the right and bottom margins give even spacing in the WrapPanel,
            // and ClipToBounds keeps the banner from drawing outside the button.
            var cartao = new Button
            {
                ClipToBounds = true,
                Width = 360,
                Margin = new Thickness(0, 0, 16, 16)
            };
            cartao.Classes.Add("pluginCard");
            // The card's own DataContext is the item, so the command is looked up on the enclosing
            // UserControl's DataContext instead.
            cartao.Bind(Button.CommandProperty, new Binding("DataContext.OpenPluginCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // An empty Binding passes the whole item, the card's DataContext, as the command
            // parameter.
            cartao.Bind(Button.CommandParameterProperty, new Binding());

            var conteudo = new StackPanel();
            cartao.Content = conteudo;

            var icone = new PackIconLucide
            {
                Width = 34,
                Height = 34,
                Foreground = branco,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            icone.Bind(PackIconLucide.KindProperty, new Binding("Icon"));

            var faixa = new Border
            {
                Height = 96,
                Child = icone
            };
            faixa.Bind(Border.BackgroundProperty, new Binding("AccentColor"));
            conteudo.Children.Add(faixa);

            var corpo = new StackPanel
            {
                Margin = new Thickness(16, 14, 16, 16),
                Spacing = 6
            };
            conteudo.Children.Add(corpo);

            var cabecalho = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            corpo.Children.Add(cabecalho);

            var titulo = new TextBlock
            {
                FontSize = 14
            };
            titulo.Classes.Add("sectionTitle");
            titulo.Bind(TextBlock.TextProperty, new Binding("Title"));
            cabecalho.Children.Add(titulo);

            var selo = new Border
            {
                Padding = new Thickness(5, 1, 5, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "dev",
                    FontSize = 9,
                    Foreground = branco
                }
            };
            // Binding to the resource observable updates the badge colour whenever the
            // DueAmberBrush resource changes.
            selo.Bind(Border.BackgroundProperty, selo.GetResourceObservable("DueAmberBrush"));
            // The radius is read once; if RadiusSm is missing or is not a CornerRadius, the badge
            // keeps its default corners.
            if (Application.Current is { } app && app.TryFindResource("RadiusSm", out var raio) && raio is CornerRadius cantos)
            {
                selo.CornerRadius = cantos;
            }
            // The badge appears only when EhDeDesenvolvimento is true.
            selo.Bind(Visual.IsVisibleProperty, new Binding("EhDeDesenvolvimento"));
            cabecalho.Children.Add(selo);

            // Three lines at a line height of 16 cap the text at 48 units, equal to MinHeight, so
            // every description fills the same height and longer text ends in an ellipsis.
            var descricao = new TextBlock
            {
                LineHeight = 16,
                MinHeight = 48,
                MaxLines = 3,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            descricao.Classes.Add("pluginDesc");
            descricao.Bind(TextBlock.TextProperty, new Binding("Description"));
            corpo.Children.Add(descricao);

            return cartao;
        }
    }
}
