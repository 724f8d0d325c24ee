/*
 * Draws a non-interactive vector overlay on top of the SVG workspace. It can draw every visible
 * object's fill and outline in its layer's swatch brushes, and then the current selection in a
 * single selection brush. It listens to the layer manager's selection, preview and property events
 * and to any property change on the editor. Each of those only requests a repaint, and Render then
 * reads the current state fresh. While IsInteracting is set, the all-objects pass is skipped, and
 * the selection pass is also skipped once the selection holds more than 50 overlay geometries.
 */
using Avalonia;
using Avalonia.Media;
using DorleLix.Modules.Shared.Components.SvgLayerManager;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SvgWorkspaceLayer = DorleLix.Modules.Shared.Features.Svg.SvgWorkspace.SvgWorkspaceLayer;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

/// <summary>
/// Vector overlays: all-objects swatch highlight (from editor) and selection emphasis. Swatch brushes come from each object's layer.
/// </summary>
public class SvgOverlayRenderer : global::Avalonia.Controls.Control
{
    /// <summary>
    /// Source of the objects drawn. A new value moves the event subscriptions over to it in
    /// OnLayerManagerChanged.
    /// </summary>
    public static readonly StyledProperty<SvgLayerManagerViewModel> LayerManagerProperty =
        AvaloniaProperty.Register<SvgOverlayRenderer, SvgLayerManagerViewModel>(nameof(LayerManager));

    /// <summary>
    /// Supplies the display switches that Render reads. Replacing it rewires the property-change
    /// subscription in OnEditorChanged.
    /// </summary>
    public static readonly StyledProperty<SvgWorkspaceEditorViewModel> EditorProperty =
        AvaloniaProperty.Register<SvgOverlayRenderer, SvgWorkspaceEditorViewModel>(nameof(Editor));

    /// <summary>
    /// Selection and highlight stroke thickness in drawing units.
    /// </summary>
    public static readonly StyledProperty<double> SelectionStrokeThicknessMmProperty =
        AvaloniaProperty.Register<SvgOverlayRenderer, double>(nameof(SelectionStrokeThicknessMm), 1.25);

    /// <summary>
    /// Fills the selection stroke bands and colours the selection pen.
    /// </summary>
    public static readonly StyledProperty<IBrush> EffectiveSelectionBrushProperty =
        AvaloniaProperty.Register<SvgOverlayRenderer, IBrush>(nameof(EffectiveSelectionBrush), Brushes.DodgerBlue);

    /// <summary>
    /// Skip heavy overlay layers while interacting (selection only when many geometries are selected).
    /// </summary>
    public static readonly StyledProperty<bool> IsInteractingProperty =
        AvaloniaProperty.Register<SvgOverlayRenderer, bool>(nameof(IsInteracting));

    /// <summary>
    /// Limit on the summed overlay geometry count of the selection. Above it, the selection is not
    /// drawn while IsInteracting is true.
    /// </summary>
    private const int InteractingSelectionThreshold = 50;

    public SvgOverlayRenderer()
    {
        // The overlay is not hit-testable, so pointer input passes through it to the controls
        // beneath.
        IsHitTestVisible = false;
    }

    public SvgLayerManagerViewModel LayerManager
    {
        get => GetValue(LayerManagerProperty);
        set => SetValue(LayerManagerProperty, value);
    }

    public SvgWorkspaceEditorViewModel Editor
    {
        get => GetValue(EditorProperty);
        set => SetValue(EditorProperty, value);
    }

    public double SelectionStrokeThicknessMm
    {
        get => GetValue(SelectionStrokeThicknessMmProperty);
        set => SetValue(SelectionStrokeThicknessMmProperty, value);
    }

    public IBrush EffectiveSelectionBrush
    {
        get => GetValue(EffectiveSelectionBrushProperty);
        set => SetValue(EffectiveSelectionBrushProperty, value);
    }

    public bool IsInteracting
    {
        get => GetValue(IsInteractingProperty);
        set => SetValue(IsInteractingProperty, value);
    }

    static SvgOverlayRenderer()
    {
        // These three values feed Render directly, so changing any of them repaints. LayerManager
        // and Editor repaint through their event handlers instead.
        AffectsRender<SvgOverlayRenderer>(
            SelectionStrokeThicknessMmProperty,
            EffectiveSelectionBrushProperty,
            IsInteractingProperty);

        LayerManagerProperty.Changed.AddClassHandler<SvgOverlayRenderer>((o, e) => o.OnLayerManagerChanged(e));
        EditorProperty.Changed.AddClassHandler<SvgOverlayRenderer>((o, e) => o.OnEditorChanged(e));
    }

    private void OnLayerManagerChanged(AvaloniaPropertyChangedEventArgs e)
    {
        // Unhooks all three handlers from the old manager so it no longer repaints this control
        // after being replaced.
        if (e.OldValue is SvgLayerManagerViewModel { } old)
        {
            old.SelectionChanged -= OnInvalidate;
            old.PreviewRefreshed -= OnInvalidate;
            old.PropertyChanged -= OnLayerManagerPropertyChanged;
        }

        if (e.NewValue is SvgLayerManagerViewModel { } newer)
        {
            newer.SelectionChanged += OnInvalidate;
            newer.PreviewRefreshed += OnInvalidate;
            newer.PropertyChanged += OnLayerManagerPropertyChanged;
        }

        // Repaints at once because the source of objects changed, even if the new manager never
        // raises an event.
        InvalidateVisual();
    }

    private void OnEditorChanged(AvaloniaPropertyChangedEventArgs e)
    {
        // The editor is only subscribed if it implements INotifyPropertyChanged. Any of its
        // property changes triggers a repaint, not only the display switches.
        if (e.OldValue is INotifyPropertyChanged oldNpc)
        {
            oldNpc.PropertyChanged -= OnInvalidate;
        }

        if (e.NewValue is INotifyPropertyChanged newNpc)
        {
            newNpc.PropertyChanged += OnInvalidate;
        }

        InvalidateVisual();
    }

    private void OnLayerManagerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnInvalidate();
    }

    private void OnInvalidate(object? sender, PropertyChangedEventArgs e) => OnInvalidate();

    private void OnInvalidate() => InvalidateVisual();

    public override void Render(DrawingContext context)
    {
        var layerManager = LayerManager;
        var editor = Editor;
        if (layerManager == null || editor == null)
            return;

        // Turning the highlight off hides the selection emphasis as well, not only the all-objects
        // pass.
        if (!editor.ShowObjectHighlight)
            return;

        if (editor.IsTransforming || editor.IsEditingTextContent)
            return;

        if ((editor.ShowAllObjectsFill || editor.ShowAllObjectsOutline) && !IsInteracting)
            RenderAllObjectsHighlight(context, layerManager, editor);

        // Drawn after the all-objects pass so the selection sits on top of the swatch highlights.
        RenderSelection(context, layerManager);
    }

    private void RenderAllObjectsHighlight(DrawingContext context, SvgLayerManagerViewModel layerManager,
        SvgWorkspaceEditorViewModel editor)
    {
        // Pens are cached per layer for this call only. The dictionary is created only when some
        // object actually has outline geometry to stroke.
        Dictionary<SvgWorkspaceLayer, Pen>? strokePens = null;

        foreach (var obj in layerManager.AllObjects)
        {
            // An object is skipped if either it or its owning layer is hidden.
            if (!obj.OwnerLayer.LayerParameters.IsVisible || !obj.IsVisible)
                continue;

            var layer = obj.OwnerLayer;
            if (editor.ShowAllObjectsFill)
            {
                // Objects whose overlay has a fill use the solid swatch brush; the others get the
                // layer's separate fill brush.
                var fillBrush = obj.OverlayHasFill ? layer.SwatchBrush : layer.SwatchFillBrush;
                foreach (var geometry in obj.OverlayGeometries)
                    context.DrawGeometry(fillBrush, null, geometry);
            }

            if (editor.ShowAllObjectsOutline)
            {
                // Stroke bands are filled rather than stroked, so they keep their own drawn width
                // regardless of the pen thickness.
                foreach (var band in obj.OverlayStrokeBandGeometries)
                    context.DrawGeometry(layer.SwatchBrush, null, band);

                // Per-layer stroke highlight pen, created once per layer
                if (obj.OverlayGeometries.Count > 0)
                {
                    strokePens ??= new Dictionary<SvgWorkspaceLayer, Pen>();
                    if (!strokePens.TryGetValue(layer, out var highlightPen))
                    {
                        // Flat caps, miter joins and a miter limit of 10. The thickness is read
                        // when the pen is built, so a changed SelectionStrokeThicknessMm takes
                        // effect on the next repaint.
                        strokePens[layer] = highlightPen = new Pen(layer.SwatchBrush, SelectionStrokeThicknessMm,
                            null, PenLineCap.Flat, PenLineJoin.Miter, 10);
                    }

                    foreach (var geometry in obj.OverlayGeometries)
                        context.DrawGeometry(null, highlightPen, geometry);
                }
            }
        }
    }

    private void RenderSelection(DrawingContext context, SvgLayerManagerViewModel layerManager)
    {
        // During interaction a large selection is omitted entirely rather than drawn in part.
        if (IsInteracting && CountsAboveInteractingThreshold(layerManager))
            return;

        var selectBrush = EffectiveSelectionBrush;
        Pen? pen = null;

        foreach (var obj in layerManager.SelectedObjects)
        {
            foreach (var band in obj.OverlayStrokeBandGeometries)
            {
                context.DrawGeometry(selectBrush, null, band);
            }

            foreach (var geometry in obj.OverlayGeometries)
            {
                // One pen serves every selected object, and it is only built once a geometry needs
                // stroking.
                pen ??= new Pen(selectBrush, SelectionStrokeThicknessMm, null, PenLineCap.Flat, PenLineJoin.Miter, 10);
                context.DrawGeometry(null, pen, geometry);
            }
        }
    }

    /// <summary>
    /// Counts overlay geometries for <see cref="IsInteracting"/> skip; early-exits once above threshold.
    /// </summary>
    private static bool CountsAboveInteractingThreshold(SvgLayerManagerViewModel layerManager)
    {
        // Example: selected objects with 30, 25 and 40 geometries give running totals of 30 and
        // then 55. That exceeds 50, so the method returns true without visiting the third object.
        // A selection totalling exactly 50 returns false.
        var total = 0;
        foreach (var obj in layerManager.SelectedObjects)
        {
            total += obj.OverlayGeometries.Count;
            if (total > InteractingSelectionThreshold)
                return true;
        }
        return false;
    }
}
