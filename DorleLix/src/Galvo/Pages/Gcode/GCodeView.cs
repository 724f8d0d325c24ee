/*
 * Builds in code the converters and templates this view uses. It has three converter factories, a
 * NumericUpDown control template with a unit label, an items-panel template, and a data template
 * that draws each preview item as a Path. The numeric and path templates call this view's
 * FindResource each time a template is built, so the resources they need must be reachable from
 * the view at that moment. A path's stroke thickness is recomputed from its item's own thickness,
 * its highlight flag and the zoom of the nearest ZoomableCanvas ancestor.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core.Plugins;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media.Immutable;
using Avalonia.ReactiveUI;
using DorleLix.Modules.Shared.Services.Machine.Converters;
using DorleLix.Modules.Shared.Converters;
using DorleLix.Modules.Shared.Components.ZoomableCanvas;
using Avalonia.Media;
using ReactiveUI.Fody.Helpers;
using Path = Avalonia.Controls.Shapes.Path;
using Shape = Avalonia.Controls.Shapes.Shape;

namespace DorleLix.Modules.Galvo.Pages.Gcode;

public partial class GCodeView
{
    /// <summary>
    /// Each factory call returns a new converter instance rather than a shared one.
    /// </summary>
    private static object CreateZoomToPreviewStrokeThicknessConverter() => new ZoomToPreviewStrokeThicknessConverter();

    private static object CreateMachineStatusTypeToColorConverter() => new MachineStatusTypeToColorConverter();

    private static object CreatePreviewStrokeThicknessConverter() => new PreviewStrokeThicknessConverter();

    private IControlTemplate CreateNumericUpDownTemplate() =>
        new FuncControlTemplate<NumericUpDown>((_, scope) =>
        {
            var spinner = new ButtonSpinner { Name = "PART_Spinner" };
            // Registering the PART_ names in the template scope lets NumericUpDown find its
            // spinner and text box parts when the template is applied.
            scope.Register("PART_Spinner", spinner);
            spinner.Bind(TemplatedControl.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            spinner.Bind(TemplatedControl.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            spinner.Bind(TemplatedControl.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            spinner.Bind(TemplatedControl.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            // Template priority ranks below local values, so every SetValue here acts as a default
            // that a local value on the part can still override.
            spinner.SetValue(Layoutable.MinWidthProperty, 0d, BindingPriority.Template);
            spinner.SetValue(TemplatedControl.PaddingProperty, new Thickness(0), BindingPriority.Template);
            spinner.SetValue(InputElement.IsTabStopProperty, false, BindingPriority.Template);
            spinner.SetValue(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
            spinner.SetValue(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);
            spinner.Bind(ButtonSpinner.AllowSpinProperty, new TemplateBinding(NumericUpDown.AllowSpinProperty));
            spinner.Bind(ButtonSpinner.ShowButtonSpinnerProperty, new TemplateBinding(NumericUpDown.ShowButtonSpinnerProperty));

            var dock = new DockPanel();
            spinner.Content = dock;
            // The unit is added first and docked right, so the text box, as last child, fills
            // whatever width remains.
            dock.SetValue(DockPanel.LastChildFillProperty, true, BindingPriority.Template);

            var unit = new TextBlock { Name = "PART_Unit" };
            dock.Children.Add(unit);
            scope.Register("PART_Unit", unit);
            unit.SetValue(DockPanel.DockProperty, Dock.Right, BindingPriority.Template);
            unit.Bind(TextBlock.TextProperty, new TemplateBinding(Control.TagProperty));
            // The label shows the control's Tag: a Tag of "mm" is shown to the right of the
            // number, and a null Tag hides the label entirely.
            unit.Bind(Visual.IsVisibleProperty, new TemplateBinding(Control.TagProperty) { Converter = ObjectConverters.IsNotNull });
            // If FontUi is missing or not a FontFamily, the label keeps its inherited font.
            if (this.FindResource("FontUi") is FontFamily fontUi)
            {
                unit.SetValue(TextBlock.FontFamilyProperty, fontUi, BindingPriority.Template);
            }
            unit.SetValue(TextBlock.FontSizeProperty, 10d, BindingPriority.Template);
            // A resource observable is used instead of a one-time lookup, so the brush updates
            // when the resource changes.
            unit.Bind(TextBlock.ForegroundProperty, unit.GetResourceObservable("DueTextFaintBrush"));
            unit.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            unit.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, 6, 0), BindingPriority.Template);

            var textBox = new TextBox { Name = "PART_TextBox" };
            dock.Children.Add(textBox);
            scope.Register("PART_TextBox", textBox);
            // Alpha 0 makes the text box background transparent, so the spinner's templated
            // background shows through.
            textBox.SetValue(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
            textBox.SetValue(TemplatedControl.BorderThicknessProperty, new Thickness(0), BindingPriority.Template);
            textBox.SetValue(Layoutable.MinWidthProperty, 0d, BindingPriority.Template);
            textBox.SetValue(Layoutable.MinHeightProperty, 0d, BindingPriority.Template);
            textBox.SetValue(Layoutable.HeightProperty, 20d, BindingPriority.Template);
            textBox.SetValue(TemplatedControl.PaddingProperty, new Thickness(6, 0, 6, 0), BindingPriority.Template);
            textBox.Bind(TemplatedControl.FontSizeProperty, new TemplateBinding(TemplatedControl.FontSizeProperty));
            textBox.Bind(TemplatedControl.FontFamilyProperty, new TemplateBinding(TemplatedControl.FontFamilyProperty));
            textBox.Bind(TextBox.WatermarkProperty, new TemplateBinding(NumericUpDown.WatermarkProperty));
            textBox.Bind(TextBox.IsReadOnlyProperty, new TemplateBinding(NumericUpDown.IsReadOnlyProperty));
            // Two-way so typed text flows back into NumericUpDown.Text, which the control then
            // parses into its value.
            textBox.Bind(TextBox.TextProperty, new TemplateBinding(NumericUpDown.TextProperty) { Mode = BindingMode.TwoWay });
            textBox.SetValue(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            textBox.SetValue(TextBox.AcceptsReturnProperty, false, BindingPriority.Template);
            textBox.SetValue(TextBox.TextWrappingProperty, TextWrapping.NoWrap, BindingPriority.Template);

            return spinner;
        });

    /// <summary>
    /// A plain Panel gives every child the full area, so all preview paths overlap in one shared
    /// coordinate space.
    /// </summary>
    private static ITemplate<Panel> CreatePreviewItemsPanel() => new FuncTemplate<Panel>(() => new Panel());

    private IDataTemplate CreatePreviewPathTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var path = new Path();
            path.Bind(Path.DataProperty, new Binding("Geometry"));
            path.Bind(Shape.StrokeProperty, new Binding("Stroke"));
            path.Bind(Shape.StrokeLineCapProperty, new Binding("LineCap"));

            // Converter is null if the resource is absent or is not an IMultiValueConverter.
            var thickness = new MultiBinding
            {
                Converter = this.FindResource("PreviewStrokeThickness") as IMultiValueConverter
            };
            // Binding order sets the converter's value order: StrokeThickness, then IsHighlighted,
            // then the canvas zoom.
            thickness.Bindings.Add(new Binding("StrokeThickness"));
            thickness.Bindings.Add(new Binding("IsHighlighted"));
            // Searches the visual tree, so the path must sit inside a ZoomableCanvas for a zoom
            // value to arrive.
            thickness.Bindings.Add(new Binding
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ZoomableCanvas),
                    Tree = TreeType.Visual
                },
                Path = ZoomableCanvas.CurrentZoomProperty.Name
            });
            path.Bind(Shape.StrokeThicknessProperty, thickness);

            return path;
        });
}
