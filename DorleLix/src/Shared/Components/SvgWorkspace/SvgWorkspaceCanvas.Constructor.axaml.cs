/*
 * Sets up the SVG workspace canvas by wiring its zoom and interaction properties to the
 * stroke-thickness and freeze updates. It also routes changes to its own Avalonia properties to
 * the matching editor sync or reload handler. A static factory builds a layer swatch whose
 * contents come entirely from bindings to its DataContext.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Diagnostics;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Metadata;
using Avalonia.Threading;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

public partial class SvgWorkspaceCanvas

{
    public SvgWorkspaceCanvas()
    {
        // Markup is loaded before subscribing, since the subscriptions below read Zoomable.
        this.InitializeComponent();
        // The markup cannot call methods: zoom and interaction changes are followed here.
        Zoomable.GetObservable(ZoomableCanvas.ZoomableCanvas.CurrentZoomProperty).Subscribe(UpdateStrokeThicknesses);
        // GetObservable emits the current value on subscribe, so each handler also runs once
        // during construction.
        Zoomable.GetObservable(ZoomableCanvas.ZoomableCanvas.IsInteractingProperty).Subscribe(UpdateSvgFreeze);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        // Base handling runs first, then only the first matching branch below; a width change
        // reaches the editor only while Editor is set, and is otherwise dropped here.
        base.OnPropertyChanged(change);
        if (change.Property == EditorProperty) OnEditorChanged(Editor);
        else if (change.Property == SvgSourceProperty) ReloadSvgPicture(SvgSource);
        else if (change.Property == CanvasWidthProperty && Editor is { } editor) editor.CanvasWidthMm = CanvasWidth;
        else if (change.Property == CanvasHeightProperty) UpdateCanvasHeightMm(CanvasHeight);
        else if (change.Property == ContentOffsetXProperty) SyncEditorContentOffsetX(ContentOffsetX);
        else if (change.Property == ContentOffsetYProperty) SyncEditorContentOffsetY(ContentOffsetY);
        else if (change.Property == BoundsProperty) OnToolbarBoundsChanged(Bounds);
    }

    private static Control BuildLayerSwatchEdit()
    {
        var swatch = new Border();
        swatch.Classes.Add("layerSwatchEdit");
        // The dragging and wiggleReverse classes follow the bound flags, so styles keyed on them
        // switch with the item's state.
        swatch.BindClass("dragging", new Binding("IsDragging"), null);
        swatch.BindClass("wiggleReverse", new Binding("IsWiggleReverse"), null);
        swatch.Bind(Border.BackgroundProperty, new Binding("Brush"));
        swatch.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
        swatch.RenderTransform = new RotateTransform();

        var label = new TextBlock();
        swatch.Child = label;
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // The label is always opaque white (ARGB 0xFFFFFFFF), whatever the bound background brush.
        label.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF);
        label.FontSize = 11;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;

        return swatch;
    }
}
