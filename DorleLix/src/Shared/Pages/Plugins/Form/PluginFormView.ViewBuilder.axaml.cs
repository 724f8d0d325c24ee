using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using Avalonia.Styling;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form;

public partial class PluginFormView
{
    /// <summary>
    /// Builds the whole view in code. Items under CamposDoEstiloLinhas get the nearer row templates, which take
    /// precedence over the view-level ones.
    /// </summary>
    private void InitializeComponent()
    {
        Resources.Add("HexParaCor", CreateHexParaCorResource());

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("campoAjuda"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("DueTextMutedBrush")),
            }
        });

        DataTemplates.Add(new FuncDataTemplate<PluginNumberFieldViewModel>((field, _) => CreateNumberField(field)));
        DataTemplates.Add(new FuncDataTemplate<PluginBoolFieldViewModel>((field, _) => CreateBoolField(field)));
        DataTemplates.Add(new FuncDataTemplate<PluginChoiceFieldViewModel>((field, _) => CreateChoiceField(field)));
        DataTemplates.Add(new FuncDataTemplate<PluginTextFieldViewModel>((field, _) => CreateTextField(field)));
        DataTemplates.Add(new FuncDataTemplate<PluginColorFieldViewModel>((field, _) => CreateColorField(field)));
        DataTemplates.Add(new FuncDataTemplate<PluginFileFieldViewModel>((field, _) => CreateFileField(field)));
        DataTemplates.Add(new FuncDataTemplate<PluginGroupFieldViewModel>((field, _) => CreateGroupField(field)));

        var root = new StackPanel { Spacing = 0d };
        Content = root;

        var emptyText = new TextBlock
        {
            Text = "Este plugin não tem nenhuma opção para ajustar.",
            FontSize = 12d,
            FontStyle = FontStyle.Italic,
            Margin = new Thickness(0d, 0d, 0d, 8d),
        };
        emptyText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DueTextFaintBrush"));
        emptyText.Bind(Visual.IsVisibleProperty, new Binding("!TemCampos"));
        root.Children.Add(emptyText);

        var topFields = new ItemsControl();
        topFields.Bind(ItemsControl.ItemsSourceProperty, new Binding("CamposDoEstiloPadrao"));
        root.Children.Add(topFields);

        var sections = new ItemsControl();
        sections.Bind(ItemsControl.ItemsSourceProperty, new Binding("CamposDoEstiloLinhas"));
        root.Children.Add(sections);

        sections.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("linhaRotulo"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12.5),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                new Setter(Layoutable.MarginProperty, new Thickness(0d, 10d, 8d, 0d)),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("DueTextBrush")),
            }
        });

        sections.Styles.Add(new Style(x => x.OfType<Border>().Class("linha").Class("recuado"))
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(4d, 0d, 0d, 0d)),
                new Setter(Decorator.PaddingProperty, new Thickness(12d, 0d, 0d, 0d)),
                new Setter(Border.BorderThicknessProperty, new Thickness(2d, 0d, 0d, 0d)),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("DueBorderBrush")),
            }
        });

        sections.Styles.Add(new Style(x => x.OfType<Border>().Class("campo"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 38d),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("DueInsetBrush")),
                new Setter(Border.BorderBrushProperty, Brushes.Transparent),
                new Setter(Border.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                new Setter(Border.CornerRadiusProperty, Application.Current?.FindResource("RadiusMd")),
            }
        });

        sections.Styles.Add(new Style(x => x.OfType<Border>().Class("campo").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("DueBorderStrongBrush")),
            }
        });

        sections.Styles.Add(new Style(x => x.OfType<Border>().Class("campo").Class(":focus-within"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("DueAccentBrush")),
            }
        });

        sections.Styles.Add(new Style(x => x.OfType<Border>().Class("campo").Class("alterado"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("DueAccentTintBrush")),
            }
        });

        sections.Styles.Add(new Style(x => Selectors.Or(
            x.OfType<Border>().Class("campo").Descendant().OfType<TextBox>(),
            x.OfType<Border>().Class("campo").Descendant().OfType<NumericUpDown>(),
            x.OfType<Border>().Class("campo").Descendant().OfType<ComboBox>()))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)),
            }
        });

        sections.Styles.Add(new Style(x => x.OfType<Border>().Class("campo").Descendant().OfType<TextBox>().Class(":focus")
            .Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
                new Setter(Border.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)),
            }
        });

        sections.Styles.Add(new Style(x => x.OfType<Border>().Class("campo").Descendant().OfType<TextBox>().Class(":pointerover")
            .Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
                new Setter(Border.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)),
            }
        });

        sections.Styles.Add(new Style(x => x.OfType<Border>().Class("campo").Descendant().OfType<ComboBox>().Class(":pointerover")
            .Template().OfType<Border>().Name("Background"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
            }
        });

        sections.Styles.Add(new Style(x => x.OfType<Border>().Class("campo").Descendant().OfType<ComboBox>().Class(":pressed")
            .Template().OfType<Border>().Name("Background"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
            }
        });

        sections.Styles.Add(new Style(x => x.OfType<Button>().Class("restaurar"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 28d),
                new Setter(Layoutable.HeightProperty, 28d),
                new Setter(Layoutable.MarginProperty, new Thickness(0d, 5d, 0d, 0d)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DueAccentBrush")),
            }
        });

        sections.Styles.Add(new Style(x => x.OfType<ListBox>().Class("categorias"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 0d, 0d)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)),
            }
        });

        sections.Styles.Add(new Style(x => x.OfType<ListBox>().Class("categorias").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10d, 4d, 10d, 4d)),
                new Setter(Layoutable.MarginProperty, new Thickness(0d, 0d, 4d, 4d)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DueTextMutedBrush")),
                new Setter(TemplatedControl.CornerRadiusProperty, Application.Current?.FindResource("RadiusPill")),
            }
        });

        sections.Styles.Add(new Style(x => x.OfType<ListBox>().Class("categorias").Descendant().OfType<ListBoxItem>().Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("DueInsetBrush")),
            }
        });

        sections.Styles.Add(new Style(x => x.OfType<ListBox>().Class("categorias").Descendant().OfType<ListBoxItem>().Class(":selected")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("DueAccentTintBrush")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("DueAccentBrush")),
            }
        });

        sections.DataTemplates.Add(new FuncDataTemplate<PluginNumberFieldViewModel>((field, _) => CreateNumberFieldRow(field)));
        sections.DataTemplates.Add(new FuncDataTemplate<PluginBoolFieldViewModel>((field, _) => CreateBoolFieldRow(field)));
        sections.DataTemplates.Add(new FuncDataTemplate<PluginChoiceFieldViewModel>((field, _) => CreateChoiceFieldRow(field)));
        sections.DataTemplates.Add(new FuncDataTemplate<PluginTextFieldViewModel>((field, _) => CreateTextFieldRow(field)));
        sections.DataTemplates.Add(new FuncDataTemplate<PluginColorFieldViewModel>((field, _) => CreateColorFieldRow(field)));
        sections.DataTemplates.Add(new FuncDataTemplate<PluginFileFieldViewModel>((field, _) => CreateFileFieldRow(field)));
        sections.DataTemplates.Add(new FuncDataTemplate<PluginGroupFieldViewModel>((field, _) => CreateGroupFieldRow(field)));
    }
}
