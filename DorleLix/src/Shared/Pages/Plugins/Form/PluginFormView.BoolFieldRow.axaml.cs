/*
 * Builds one form row for a boolean plugin setting, in code rather than markup. Each binding is a
 * plain path resolved against the DataContext the row inherits, so that object must expose the
 * bound properties, such as Valor, Visivel and RestaurarCommand. The row places a label, a
 * checkbox with a reset button beside it, and an optional help line below.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.ReactiveUI;
using IconPacks.Avalonia.Lucide;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form;

public partial class PluginFormView
{
    private static Control CreateBoolFieldRow(PluginBoolFieldViewModel field)
    {
        var linha = new Border();
        linha.Classes.Add("linha");
        // The "recuado" style class is added while EmGrupoAvancado is true and removed when it is
        // false.
        linha.BindClass("recuado", new Binding("EmGrupoAvancado"), null);
        linha.Bind(Visual.IsVisibleProperty, new Binding("Visivel"));

        // The label takes a fixed 118-pixel first column, and the value sits in the remaining
        // width. The second row holds only the help text.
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

        // The checkbox stretches to fill the space, and a fixed 28-pixel column keeps room for the
        // reset button.
        var gradeValor = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,28"),
            ColumnSpacing = 6
        };
        Grid.SetColumn(gradeValor, 1);
        grade.Children.Add(gradeValor);

        var caixa = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Top,
            MinHeight = 38,
            Margin = new Thickness(2, 0, 0, 0)
        };
        // TwoWay, so ticking the box writes back to Valor.
        caixa.Bind(CheckBox.IsCheckedProperty, new Binding("Valor") { Mode = BindingMode.TwoWay });
        gradeValor.Children.Add(caixa);

        var restaurar = new Button();
        Grid.SetColumn(restaurar, 1);
        restaurar.Classes.Add("iconGhost");
        restaurar.Classes.Add("restaurar");
        // The reset button is shown only while AlteradoDoPadrao is true. Its column stays reserved
        // when the button is hidden, so the checkbox does not shift.
        restaurar.Bind(Visual.IsVisibleProperty, new Binding("AlteradoDoPadrao"));
        restaurar.Bind(Button.CommandProperty, new Binding("RestaurarCommand"));
        ToolTip.SetTip(restaurar, "Restaurar o valor padrão");
        restaurar.Content = new PackIconLucide
        {
            Width = 14,
            Height = 14,
            Kind = PackIconLucideKind.RotateCcw
        };
        gradeValor.Children.Add(restaurar);

        var ajuda = new TextBlock();
        // Row 1, column 1 puts the help text under the checkbox. Its matching 2-pixel left margin
        // lines the two up.
        Grid.SetRow(ajuda, 1);
        Grid.SetColumn(ajuda, 1);
        ajuda.Classes.Add("campoAjuda");
        ajuda.Margin = new Thickness(2, 0, 0, 0);
        ajuda.Bind(TextBlock.TextProperty, new Binding("Ajuda"));
        ajuda.Bind(Visual.IsVisibleProperty, new Binding("TemAjuda"));
        grade.Children.Add(ajuda);

        return linha;
    }
}
