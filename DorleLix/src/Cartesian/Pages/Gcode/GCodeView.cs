/*
 * Builds, in code, the converters and templates that the G-code preview part of GCodeView uses.
 * AddPreviewConverters stores three converters in the view's resources under fixed keys. The path
 * data template later looks up one of those keys when it builds each item. The other factories
 * return a NumericUpDown control template with a unit label, a plain Panel for the items, and a
 * Path template that is bound to each preview item by property name.
 */
using Avalonia.Controls .Shapes ;
using Avalonia.ReactiveUI ;
using DorleLix .Modules .Cartesian .Pages .Settings ;
using Avalonia .Svg .Skia ;
using System .Collections .ObjectModel ;
using System .ComponentModel ;
using System .Threading.Tasks ;
using Avalonia .Controls .Primitives ;
using Avalonia .Markup .Xaml .MarkupExtensions ;
using Avalonia .Media .Immutable ;
using DorleLix .Modules .Shared .Services .Machine .Converters ;
using System .Linq ;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using DorleLix.Modules.Shared.Converters;

namespace DorleLix .Modules .Cartesian .Pages .Gcode ;

public partial class GCodeView
{
    /// <summary>
    /// The keys are what lookups elsewhere use. CreatePreviewPathTemplate reads
    /// "PreviewStrokeThickness", so this must run before any preview item is built from that
    /// template.
    /// </summary>
    private void AddPreviewConverters()
    {
        Resources["ZoomToPreviewStrokeThickness"] = new ZoomToPreviewStrokeThicknessConverter();
        Resources["MachineStatusTypeToColor"] = new MachineStatusTypeToColorConverter();
        Resources["PreviewStrokeThickness"] = new PreviewStrokeThicknessConverter();
    }

    private static FuncControlTemplate<NumericUpDown> CreateNumericUpDownTemplate()
    {
        // The layout is a ButtonSpinner at the root whose content is a DockPanel holding the unit
        // label and the text box.
        return new FuncControlTemplate<NumericUpDown>((control, scope) =>
        {
            // The label shows the control's Tag and is hidden while Tag is null. For example, Tag
            // "mm" displays "mm" to the right of the number.
            var unit = new TextBlock
            {
                Name = "PART_Unit",
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
                [!TextBlock.TextProperty] = new TemplateBinding(Control.TagProperty),
                [!Visual.IsVisibleProperty] = new TemplateBinding(Control.TagProperty) { Converter = ObjectConverters.IsNotNull },
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("DueTextFaintBrush")
            };
            // The label is docked right and the text box is added after it. Because LastChildFill
            // is true, the text box takes all remaining width.
            DockPanel.SetDock(unit, Dock.Right);
            // The font is applied only if a "FontUi" resource is found and is a FontFamily,
            // otherwise the label keeps its default font. The lookup happens once, when the
            // template is built, so it does not track later resource changes.
            if (control.TryFindResource("FontUi", out var font) && font is FontFamily fontFamily)
                unit.FontFamily = fontFamily;

            // The colour 0x00FFFFFF has alpha zero, so the box is transparent and the spinner's
            // background shows through. Text is bound two-way, so typed input flows back to
            // NumericUpDown.Text.
            var textBox = new TextBox
            {
                Name = "PART_TextBox",
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                BorderThickness = new Thickness(0),
                MinWidth = 0,
                MinHeight = 0,
                Height = 20,
                Padding = new Thickness(6, 0, 6, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                AcceptsReturn = false,
                TextWrapping = TextWrapping.NoWrap,
                [!TemplatedControl.FontSizeProperty] = new TemplateBinding(TemplatedControl.FontSizeProperty),
                [!TemplatedControl.FontFamilyProperty] = new TemplateBinding(TemplatedControl.FontFamilyProperty),
                [!TextBox.WatermarkProperty] = new TemplateBinding(NumericUpDown.WatermarkProperty),
                [!TextBox.IsReadOnlyProperty] = new TemplateBinding(NumericUpDown.IsReadOnlyProperty),
                [!TextBox.TextProperty] = new TemplateBinding(NumericUpDown.TextProperty) { Mode = BindingMode.TwoWay }
            };

            // The spinner takes over the control's own background, border, corner radius and spin
            // settings, so the outer look is set on the NumericUpDown itself.
            var spinner = new ButtonSpinner
            {
                Name = "PART_Spinner",
                MinWidth = 0,
                Padding = new Thickness(0),
                IsTabStop = false,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                [!TemplatedControl.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
                [!TemplatedControl.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
                [!TemplatedControl.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty),
                [!TemplatedControl.CornerRadiusProperty] = new TemplateBinding(TemplatedControl.CornerRadiusProperty),
                [!ButtonSpinner.AllowSpinProperty] = new TemplateBinding(NumericUpDown.AllowSpinProperty),
                [!ButtonSpinner.ShowButtonSpinnerProperty] = new TemplateBinding(NumericUpDown.ShowButtonSpinnerProperty),
                Content = new DockPanel
                {
                    LastChildFill = true,
                    Children = { unit, textBox }
                }
            };

            // The parts are registered under the same names given above, so the template's name
            // scope can resolve them.
            scope.Register("PART_Spinner", spinner);
            scope.Register("PART_Unit", unit);
            scope.Register("PART_TextBox", textBox);
            return spinner;
        });
    }

    /// <summary>
    /// A plain Panel places every child over the others at the same origin. This lets every path
    /// share one coordinate space.
    /// </summary>
    private static FuncTemplate<Panel> CreatePreviewItemsPanel()
    {
        return new FuncTemplate<Panel>(() => new Panel());
    }

    /// <summary>
    /// Each item is read only through the binding paths Data, Stroke, StrokeLineCap,
    /// StrokeThickness and IsSelected. An item lacking one of them leaves that binding unresolved.
    /// </summary>
    private FuncDataTemplate<object> CreatePreviewPathTemplate()
    {
        return new FuncDataTemplate<object>((item, scope) =>
        {
            // The converter receives values in binding order: the item's thickness, its selection
            // flag, then CurrentZoom from the nearest ZoomableCanvas ancestor in the visual tree.
            var strokeThickness = new MultiBinding
            {
                Converter = this.FindResource("PreviewStrokeThickness") as IMultiValueConverter,
                Bindings =
                {
                    new Binding("StrokeThickness"),
                    new Binding("IsSelected"),
                    new Binding("CurrentZoom")
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                        {
                            AncestorType = typeof(DorleLix.Modules.Shared.Components.ZoomableCanvas.ZoomableCanvas),
                            Tree = TreeType.Visual
                        }
                    }
                }
            };

            return new Avalonia.Controls.Shapes.Path
            {
                [!Avalonia.Controls.Shapes.Path.DataProperty] = new Binding("Data"),
                [!Shape.StrokeProperty] = new Binding("Stroke"),
                [!Shape.StrokeLineCapProperty] = new Binding("StrokeLineCap"),
                [!Shape.StrokeThicknessProperty] = strokeThickness
            };
        });
    }
}
