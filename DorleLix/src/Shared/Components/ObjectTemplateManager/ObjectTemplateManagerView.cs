/*
 * Builds one metric row in code: a label, a horizontal bar and a value text. Every changing part
 * binds by name to the row's DataContext, so that object must expose Label, IsExpected, BarWidth,
 * BarBrush, MarkerMargin, HasMarker and ValueText. Track, marker and value colours come from theme
 * resources.
 */
using System.Reactive;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Components.ObjectTemplateManager;

public partial class ObjectTemplateManagerView
{
    internal static Control BuildMetricRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("76,132,*"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 1, 0, 1),
        };

        var label = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(label, 0);
        label.Classes.Add("shapeLabel");
        // Adds the "expected" class while IsExpected is true, so styles can mark that row.
        label.BindClass("expected", new Binding("IsExpected"), null);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        // A Panel stacks its children in one cell, so the order they are added is the drawing
        // order: track at the bottom, then fill, then marker on top.
        var bar = new Panel
        {
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(bar, 1);

        var track = new Border
        {
            CornerRadius = new CornerRadius(999),
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        track.Bind(Border.BackgroundProperty, new DynamicResourceExtension("DueInset2Brush"));
        bar.Children.Add(track);

        var fill = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(999),
        };
        // The fill is left-aligned, so BarWidth is an absolute width: 66 covers half of the
        // 132-wide track.
        fill.Bind(Layoutable.WidthProperty, new Binding("BarWidth"));
        fill.Bind(Border.BackgroundProperty, new Binding("BarBrush"));
        bar.Children.Add(fill);

        var marker = new Rectangle
        {
            Width = 2,
            Height = 14,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        marker.Bind(Shape.FillProperty, new DynamicResourceExtension("DueTextBrush"));
        // The marker is left-aligned, so its left margin alone sets its position along the bar.
        marker.Bind(Layoutable.MarginProperty, new Binding("MarkerMargin"));
        marker.Bind(Visual.IsVisibleProperty, new Binding("HasMarker"));
        bar.Children.Add(marker);

        grid.Children.Add(bar);

        var value = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(value, 2);
        value.Classes.Add("mono");
        value.Bind(TextBlock.TextProperty, new Binding("ValueText"));
        value.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DueTextBrush"));
        grid.Children.Add(value);

        return grid;
    }
}
