/*
 * Builds, in code, one form row for a numeric plugin parameter: a label, a bordered stepper, a
 * restore button and an optional help line. Every binding uses a bare path with no source, so it
 * resolves against the DataContext the returned row has or inherits. A missing property there
 * leaves that part unbound.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.ReactiveUI;
using IconPacks.Avalonia.Lucide;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form;

public partial class PluginFormView
{
    /// <summary>
    /// Linha de parâmetro numérico: rótulo, campo com stepper, botão de restaurar e texto de ajuda.
    /// </summary>
    private static Control CreateNumberFieldRow(PluginNumberFieldViewModel field)
    {
        var linha = new Border();
        linha.Classes.Add("linha");
        // Adds the "recuado" style class to the row only while EmGrupoAvancado is true. Visibility
        // is bound separately, so a hidden row keeps its class state.
        linha.BindClass("recuado", new Binding("EmGrupoAvancado"), null);
        linha.Bind(Visual.IsVisibleProperty, new Binding("Visivel"));

        // The label gets a fixed 118-wide first column and the field takes the rest. Row 0 holds
        // the label and field, and row 1 holds the help text.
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

        // The fixed 28-wide second column keeps room for the restore button even while it is
        // hidden, so the field's width does not change when AlteradoDoPadrao toggles.
        var gradeCampo = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,28"),
            ColumnSpacing = 6
        };
        Grid.SetColumn(gradeCampo, 1);
        grade.Children.Add(gradeCampo);

        var campo = new Border();
        campo.Classes.Add("campo");
        // The same AlteradoDoPadrao flag drives this "alterado" class and the restore button's
        // visibility, so the highlight and the button appear and disappear together.
        campo.BindClass("alterado", new Binding("AlteradoDoPadrao"), null);
        gradeCampo.Children.Add(campo);

        var stepper = new NumericUpDown();
        stepper.Classes.Add("stepper");
        stepper.Bind(Control.TagProperty, new Binding("Id"));
        stepper.Bind(NumericUpDown.MinimumProperty, new Binding("MinimoControle"));
        stepper.Bind(NumericUpDown.MaximumProperty, new Binding("MaximoControle"));
        stepper.Bind(NumericUpDown.IncrementProperty, new Binding("Incremento"));
        stepper.Bind(NumericUpDown.FormatStringProperty, new Binding("Formato"));
        // Only Valor is two-way, so values typed or stepped flow back to the view model. Range,
        // increment and format are read from it one-way.
        stepper.Bind(NumericUpDown.ValueProperty, new Binding("Valor") { Mode = BindingMode.TwoWay });
        campo.Child = stepper;

        var restaurar = new Button();
        Grid.SetColumn(restaurar, 1);
        restaurar.Classes.Add("iconGhost");
        restaurar.Classes.Add("restaurar");
        restaurar.Bind(Visual.IsVisibleProperty, new Binding("AlteradoDoPadrao"));
        restaurar.Bind(Button.CommandProperty, new Binding("RestaurarCommand"));
        ToolTip.SetTip(restaurar, "Restaurar o valor padrão");
        restaurar.Content = new PackIconLucide
        {
            Width = 14,
            Height = 14,
            Kind = PackIconLucideKind.RotateCcw
        };
        gradeCampo.Children.Add(restaurar);

        var ajuda = new TextBlock();
        // The help text sits under the field in column 1, aligned with it rather than with the
        // label.
        Grid.SetRow(ajuda, 1);
        Grid.SetColumn(ajuda, 1);
        ajuda.Classes.Add("campoAjuda");
        ajuda.Margin = new Thickness(2, 4, 0, 0);
        ajuda.Bind(TextBlock.TextProperty, new Binding("Ajuda"));
        ajuda.Bind(Visual.IsVisibleProperty, new Binding("TemAjuda"));
        grade.Children.Add(ajuda);

        // The outer Border is the row's root.
        return linha;
    }
}
