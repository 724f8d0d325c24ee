/*
 * Builds, in code, the form row for one text field of a plugin, and returns it for the form to
 * host. Every binding is a path string, so each resolves against the DataContext the row inherits.
 * The caller's field object is not read. The row has a fixed-width label, a wrapping text box, an
 * icon-picker button that opens a popup gallery, a restore-default button and an optional help
 * line. The view model drives visibility, the changed-from-default styling and the popup state
 * through properties such as AlteradoDoPadrao and SeletorAberto.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using IconPacks.Avalonia.Lucide;
using DorleLix.Modules.Shared.Pages.Plugins.Form;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form;

public partial class PluginFormView
{
    /// <summary>
    /// Builds a fresh control tree on each call and returns the outer Border. Nothing is cached, so
    /// rows never share controls.
    /// </summary>
    private static Control CreateTextFieldRow(PluginTextFieldViewModel field)
    {
        var linha = new Border();
        linha.Classes.Add("linha");
        // The "recuado" class is present only while EmGrupoAvancado is true, which lets styles
        // indent rows that sit in an advanced group.
        linha.BindClass("recuado", new Binding("EmGrupoAvancado"), null);
        linha.Bind(Visual.IsVisibleProperty, new Binding("Visivel"));

        // Column 0 is a fixed 118 pixels for the label and column 1 takes the remaining width. Row
        // 1 holds only the help text.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("118,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 10)
        };
        linha.Child = grade;

        var rotulo = new TextBlock();
        rotulo.Classes.Add("linhaRotulo");
        rotulo.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        grade.Children.Add(rotulo);

        // The field fills the flexible column, and the 28-pixel column is reserved for the restore
        // button placed later. The popup also sits here, but it renders in its own overlay.
        var areaValor = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,28"),
            ColumnSpacing = 6
        };
        Grid.SetColumn(areaValor, 1);
        grade.Children.Add(areaValor);

        var campo = new Border();
        campo.Classes.Add("campo");
        campo.BindClass("alterado", new Binding("AlteradoDoPadrao"), null);
        areaValor.Children.Add(campo);

        var conteudoCampo = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        campo.Child = conteudoCampo;

        // A NaN height means auto size. Wrapped text grows the box from 36 up to 120 pixels, and
        // past that it scrolls inside.
        var valor = new TextBox
        {
            Height = double.NaN,
            MinHeight = 36,
            MaxHeight = 120,
            Padding = new Thickness(12, 8, 12, 8),
            TextWrapping = TextWrapping.Wrap
        };
        valor.Bind(TextBox.TextProperty, new Binding("Valor", BindingMode.TwoWay));
        // The caret position is bound both ways, so the view model can read where the caret is and
        // move it.
        valor.Bind(TextBox.CaretIndexProperty, new Binding("CaretIndex", BindingMode.TwoWay));
        // Enter adds line breaks only while MultiLinha is true. Wrapping applies either way.
        valor.Bind(TextBox.AcceptsReturnProperty, new Binding("MultiLinha"));
        conteudoCampo.Children.Add(valor);

        var botaoIcones = new Button
        {
            Name = "BotaoIcones",
            Margin = new Thickness(0, 3, 3, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Content = new PackIconLucide { Width = 16, Height = 16, Kind = (PackIconLucideKind)1093 }
        };
        Grid.SetColumn(botaoIcones, 1);
        botaoIcones.Classes.Add("iconGhost");
        botaoIcones.Bind(Visual.IsVisibleProperty, new Binding("IconesDisponiveis"));
        botaoIcones.Bind(Button.CommandProperty, new Binding("AlternarSeletorCommand"));
        ToolTip.SetTip(botaoIcones, "Inserir ícone");
        conteudoCampo.Children.Add(botaoIcones);

        // The pass-through element lets a click on the icon button reach the button even while the
        // popup's dismiss overlay is active. The toggle command then handles that click instead of
        // the overlay alone.
        var seletorIcones = new Popup
        {
            PlacementTarget = botaoIcones,
            Placement = PlacementMode.BottomEdgeAlignedRight,
            IsLightDismissEnabled = true,
            OverlayInputPassThroughElement = botaoIcones
        };
        // Two-way, so a light dismiss writes false back to SeletorAberto.
        seletorIcones.Bind(Popup.IsOpenProperty, new Binding("SeletorAberto", BindingMode.TwoWay));
        areaValor.Children.Add(seletorIcones);

        // With 12 pixels of padding on each side, 352 leaves 328 pixels for the wrap panel, so 328
        // / 40 fits 8 icon buttons per row.
        var cartao = new Border
        {
            Width = 352,
            Padding = new Thickness(12),
            Margin = new Thickness(0, 6, 0, 0)
        };
        cartao.Classes.Add("card");
        seletorIcones.Child = cartao;

        var painelIcones = new StackPanel { Spacing = 8 };
        cartao.Child = painelIcones;

        var busca = new TextBox { Watermark = "Buscar ícone (ex.: gato, coração)" };
        busca.Classes.Add("compact");
        busca.Bind(TextBox.TextProperty, new Binding("Busca", BindingMode.TwoWay));
        painelIcones.Children.Add(busca);

        // Categories wrap across lines instead of scrolling sideways. The selection is written
        // back to Categoria.
        var categorias = new ListBox { ItemsPanel = new FuncTemplate<Avalonia.Controls.Panel?>(CriarPainelCategorias) };
        categorias.Classes.Add("categorias");
        categorias.Bind(ItemsControl.ItemsSourceProperty, new Binding("Categorias"));
        categorias.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Categoria", BindingMode.TwoWay));
        painelIcones.Children.Add(categorias);

        var listaIcones = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Avalonia.Controls.Panel?>(CriarPainelIcones),
            ItemTemplate = new FuncDataTemplate<PluginIcone>(CriarItemIcone)
        };
        listaIcones.Bind(ItemsControl.ItemsSourceProperty, new Binding("Resultados"));

        // A height of 224 shows five full 40-pixel icon rows (224 / 40 = 5.6) before the vertical
        // scrollbar appears.
        var rolagem = new ScrollViewer
        {
            MaxHeight = 224,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = listaIcones
        };
        painelIcones.Children.Add(rolagem);

        var semIcones = new TextBlock { Text = "Nenhum ícone encontrado." };
        semIcones.Classes.Add("campoAjuda");
        semIcones.Bind(Visual.IsVisibleProperty, new Binding("SemResultados"));
        painelIcones.Children.Add(semIcones);

        // This button goes in the 28-pixel column next to the field and shows only while the value
        // differs from its default.
        var botaoRestaurar = new Button
        {
            Content = new PackIconLucide { Width = 14, Height = 14, Kind = (PackIconLucideKind)1208 }
        };
        Grid.SetColumn(botaoRestaurar, 1);
        botaoRestaurar.Classes.Add("iconGhost");
        botaoRestaurar.Classes.Add("restaurar");
        botaoRestaurar.Bind(Visual.IsVisibleProperty, new Binding("AlteradoDoPadrao"));
        botaoRestaurar.Bind(Button.CommandProperty, new Binding("RestaurarCommand"));
        ToolTip.SetTip(botaoRestaurar, "Restaurar o valor padrão");
        areaValor.Children.Add(botaoRestaurar);

        // Row 1, column 1 places the help under the value, aligned with it rather than with the
        // label.
        var ajuda = new TextBlock { Margin = new Thickness(2, 4, 0, 0) };
        Grid.SetRow(ajuda, 1);
        Grid.SetColumn(ajuda, 1);
        ajuda.Classes.Add("campoAjuda");
        ajuda.Bind(TextBlock.TextProperty, new Binding("Ajuda"));
        ajuda.Bind(Visual.IsVisibleProperty, new Binding("TemAjuda"));
        grade.Children.Add(ajuda);

        return linha;
    }

    /// <summary>
    /// Each call returns a new panel, because the items control asks the template for its own panel
    /// instance.
    /// </summary>
    private static Avalonia.Controls.Panel? CriarPainelCategorias() => new WrapPanel();

    private static Avalonia.Controls.Panel? CriarPainelIcones() => new WrapPanel();

    /// <summary>
    /// Um botão por ícone da galeria: mostra o glifo, dá o nome na dica e insere o ícone no texto
    /// pelo comando do campo (o DataContext da lista).
    /// </summary>
    private static Control? CriarItemIcone(PluginIcone icone, INameScope _)
    {
        // The icon itself is the command parameter, so the command receives which glyph to insert.
        // The symbol font is set explicitly so the glyph renders from that font.
        var botao = new Button
        {
            Width = 40,
            Height = 40,
            CommandParameter = icone,
            Content = new TextBlock
            {
                Text = icone.Texto,
                FontFamily = new FontFamily("Segoe UI Symbol"),
                FontSize = 22,
                FontWeight = FontWeight.Normal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        botao.Classes.Add("iconGhost");
        ToolTip.SetTip(botao, icone.Nome);
        // Inside the template the button's DataContext is the PluginIcone. The binding therefore
        // walks up to the enclosing ItemsControl, whose inherited DataContext is the field view
        // model that exposes InserirIconeCommand.
        botao.Bind(Button.CommandProperty, new Binding("DataContext.InserirIconeCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        return botao;
    }
}
