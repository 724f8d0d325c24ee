/*
 * Builds Avalonia templates in code for the workspace's controls: a NumericUpDown look with an
 * optional unit suffix, horizontal stack panels for item lists, and layer swatch buttons. The
 * templates are created as factories. The swatch template binds each layer item's own properties,
 * but takes its command from this canvas's LayerManager.
 */
using System;
using System.Reactive;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using DorleLix.Modules.Shared;
using ReactiveUI;
using SkiaSharp;
using Svg.Model;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

public partial class SvgWorkspaceCanvas
{
    /// <summary>
    /// Lays out the NumericUpDown as a spinner whose content is a dock panel holding the unit label
    /// and the text box. The part names PART_Spinner and PART_TextBox are registered in the
    /// template scope because NumericUpDown looks these parts up by name when the template is
    /// applied. Renaming them would disconnect its spin and text handling.
    /// </summary>
    private IControlTemplate CreateUnitNumericUpDownTemplate()
    {
        return new FuncControlTemplate<NumericUpDown>((_, scope) =>
        {
            var spinner = new ButtonSpinner
            {
                Name = "PART_Spinner",
                MinWidth = 0,
                Padding = new Thickness(0),
                IsTabStop = false,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
            }.RegisterInNameScope(scope);
            // The spinner draws the host's chrome, so it takes the host's background, border and
            // corner values through template bindings. The spin flags are also forwarded, which
            // keeps AllowSpin and ShowButtonSpinner on the host effective.
            spinner.Bind(TemplatedControl.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            spinner.Bind(TemplatedControl.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            spinner.Bind(TemplatedControl.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            spinner.Bind(TemplatedControl.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            spinner.Bind(ButtonSpinner.AllowSpinProperty, new TemplateBinding(NumericUpDown.AllowSpinProperty));
            spinner.Bind(ButtonSpinner.ShowButtonSpinnerProperty, new TemplateBinding(NumericUpDown.ShowButtonSpinnerProperty));

            var unit = new TextBlock
            {
                Name = "PART_Unit",
                FontSize = NodeNudgeCoarseStepMm,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            }.RegisterInNameScope(scope);
            // The unit label is docked right and added before the text box, so with LastChildFill
            // the text box takes the remaining width.
            DockPanel.SetDock(unit, Dock.Right);
            unit.Bind(TextBlock.TextProperty, new TemplateBinding(Control.TagProperty));
            // The suffix text comes from the host's Tag. With Tag "mm" it shows "mm"; with a null
            // Tag, IsNotNull hides the label entirely.
            unit.Bind(Visual.IsVisibleProperty, new TemplateBinding(Control.TagProperty) { Converter = ObjectConverters.IsNotNull });
            // The font is looked up once, when the template is built. If the resource is absent,
            // the label keeps its inherited font.
            if (this.FindResource("FontUi") is FontFamily fontUi)
            {
                unit.FontFamily = fontUi;
            }
            // The brush comes from a resource observable rather than a single lookup, so the
            // label's colour follows theme or resource changes.
            unit.Bind(TextBlock.ForegroundProperty, unit.GetResourceObservable("DueTextFaintBrush"));

            // The text box is transparent and borderless at a fixed height of 20, so it sits
            // inside the spinner's chrome instead of drawing its own.
            var textBox = new TextBox
            {
                Name = "PART_TextBox",
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                MinWidth = 0,
                MinHeight = 0,
                Height = 20,
                Padding = new Thickness(6, 0, 6, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                AcceptsReturn = false,
                TextWrapping = TextWrapping.NoWrap,
            }.RegisterInNameScope(scope);
            textBox.Bind(TemplatedControl.FontSizeProperty, new TemplateBinding(TemplatedControl.FontSizeProperty));
            textBox.Bind(TemplatedControl.FontFamilyProperty, new TemplateBinding(TemplatedControl.FontFamilyProperty));
            textBox.Bind(TextBox.WatermarkProperty, new TemplateBinding(NumericUpDown.WatermarkProperty));
            textBox.Bind(TextBox.IsReadOnlyProperty, new TemplateBinding(NumericUpDown.IsReadOnlyProperty));
            // This binding is TwoWay so that typed text flows back to the host's Text; the other
            // bindings only read from the host.
            textBox.Bind(TextBox.TextProperty, new TemplateBinding(NumericUpDown.TextProperty) { Mode = BindingMode.TwoWay });

            spinner.Content = new DockPanel
            {
                LastChildFill = true,
                Children = { unit, textBox },
            };
            return spinner;
        });
    }

    /// <summary>
    /// Each build returns a new horizontal StackPanel with 6 units of spacing.
    /// </summary>
    private static ITemplate<Panel?> CreateHorizontalItemsPanelTemplate()
    {
        return new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        });
    }

    /// <summary>
    /// Bindings here are by path, so each item must expose IsActive, Brush, Name and ShortName.
    /// Source = this resolves the command on the canvas rather than on the item. The empty Binding
    /// passes the item itself as the command parameter.
    /// </summary>
    private IDataTemplate CreateLayerSwatchTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button();
            button.Classes.Add("layerSwatch");
            // Toggles the "active" class with IsActive, so styles can mark the current layer.
            button.BindClass("active", new Binding("IsActive"), null);
            button.Bind(TemplatedControl.BackgroundProperty, new Binding("Brush"));
            button.Bind(Button.CommandProperty, new Binding("LayerManager.MoveSelectionToLayerCommand") { Source = this });
            button.Bind(Button.CommandParameterProperty, new Binding());
            button.Bind(ToolTip.TipProperty, new Binding("Name") { StringFormat = "Mover seleção para {0}" });

            var label = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            label.Bind(TextBlock.TextProperty, new Binding("ShortName"));
            button.Content = label;
            return button;
        });
    }

    /// <summary>
    /// Builds the same horizontal panel as the items panel, with spacing 6, for the swatch list.
    /// </summary>
    private static ITemplate<Panel?> CreateHorizontalSwatchPanelTemplate()
    {
        return new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        });
    }
}
