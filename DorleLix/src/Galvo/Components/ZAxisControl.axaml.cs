/*
 * Hosts a collapsible Z-axis panel whose piece-thickness number box accepts either a period or a
 * comma as the decimal key. A tunnelling text-input handler swaps that key for the current
 * culture's separator before the inner text box inserts it, and leaving the box empty resets it to
 * zero.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using System.Globalization;

namespace DorleLix.Modules.Galvo.Components;

public partial class ZAxisControl : UserControl
{
    /// <summary>
    /// Defaults to true, so the panel starts expanded.
    /// </summary>
    public static readonly StyledProperty<bool> IsExpandedProperty =
        AvaloniaProperty.Register<ZAxisControl, bool>(
            "IsExpanded",
            defaultValue: true);

    public bool IsExpanded
    {
        get => GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public ZAxisControl()
    {
        InitializeComponent();

        // Tunnel routing lets the handler run before the inner TextBox inserts the character.
        PieceThicknessInput.AddHandler(
            TextInputEvent,
            PieceThicknessTextBox_TextInput,
            RoutingStrategies.Tunnel);
    }

    private void PieceThickness_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is not NumericUpDown control)
        {
            return;
        }

        // An empty box becomes 0 rather than staying null.
        if (!control.Value.HasValue)
        {
            control.Value = 0m;
        }
    }

    private static void PieceThicknessTextBox_TextInput(object? sender, TextInputEventArgs e)
    {
        if (e.Source is not TextBox textBox || string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        // Other characters pass through unchanged.
        if (e.Text is not ("." or ","))
        {
            return;
        }

        var separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        // A backward selection (start 5, end 2) becomes start 2, length 3.
        var selectionStart = Math.Min(textBox.SelectionStart, textBox.SelectionEnd);
        var selectionLength = Math.Abs(textBox.SelectionEnd - textBox.SelectionStart);
        var currentText = textBox.Text ?? string.Empty;

        textBox.Text = currentText
            .Remove(selectionStart, selectionLength)
            .Insert(selectionStart, separator);
        textBox.SelectionStart = selectionStart + separator.Length;
        textBox.SelectionEnd = textBox.SelectionStart;
        // Marking the event handled stops the typed character from being inserted as well.
        e.Handled = true;
    }
}
