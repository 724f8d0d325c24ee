/*
 * Hosts an SVG document in a pan-and-zoom canvas and connects it to an editor view model. The SVG
 * file is read and parsed off the UI thread, and a generation counter discards loads that finish
 * out of order. While the user pans or zooms a large document, the live picture can be swapped for
 * a one-off bitmap snapshot. When the editor changes, the control rebuilds a selection interaction
 * controller and reactive subscriptions for the active tool and selection brush. Pointer events on
 * the zoomable inner canvas go to node editing, inline text editing or that controller, and key
 * events become nudges, undo/redo, clipboard actions and single-letter tool shortcuts.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.PanAndZoom;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using ReactiveUI;
using DorleLix.Modules.Shared.Features.Svg.NodeEdit;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.Components.SvgLayerManager;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

public partial class SvgWorkspaceCanvas : UserControl
{
    // On-screen stroke widths in pixels for the hit-test and selection overlays.
    public const double HitStrokePx = 6.0;
    public const double SelectionStrokePx = 1.25;

    // Nudge sizes in document mm.
    private const double NodeNudgeStepMm = 1.0;
    /// <summary>
    /// The coarse step is ten times the 1 mm base step (10 mm), and the fine step is a tenth of it
    /// (0.1 mm).
    /// </summary>
    private const double NodeNudgeCoarseStepMm = NodeNudgeStepMm * 10.0;
    private const double NodeNudgeFineStepMm = NodeNudgeStepMm * 0.1;

    // Below this control width the toolbox switches to its compact layout.
    public const double CompactToolbarThreshold = 1680;

    // Vertical space the floating SVG toolbox occupies at the top
    // (top margin 10 + toolbar height 40).
    public const double ToolbarReservedHeight = 10 + 40;

    /// <summary>
    /// OnEditorChanged copies this value into the new editor's CanvasWidthMm, and CanvasHeight
    /// likewise into CanvasHeightMm.
    /// </summary>
    public double CanvasWidth
    {
        get => GetValue(CanvasWidthProperty);
        set => SetValue(CanvasWidthProperty, value);
    }

    public double CanvasHeight
    {
        get => GetValue(CanvasHeightProperty);
        set => SetValue(CanvasHeightProperty, value);
    }

    public double InitialZoom
    {
        get => GetValue(InitialZoomProperty);
        set => SetValue(InitialZoomProperty, value);
    }

    public bool UseCenteredOriginCoordinates
    {
        get => GetValue(UseCenteredOriginCoordinatesProperty);
        set => SetValue(UseCenteredOriginCoordinatesProperty, value);
    }

    public bool UseInvertedYCoordinates
    {
        get => GetValue(UseInvertedYCoordinatesProperty);
        set => SetValue(UseInvertedYCoordinatesProperty, value);
    }

    public string SvgSource
    {
        get => GetValue(SvgSourceProperty);
        set => SetValue(SvgSourceProperty, value);
    }

    /// <summary>
    /// UpdateSvgFreeze uses SvgWidthMm and SvgHeightMm as the size to rasterize, and a zero or
    /// negative value on either axis blocks a freeze.
    /// </summary>
    public double SvgWidthMm
    {
        get => GetValue(SvgWidthMmProperty);
        set => SetValue(SvgWidthMmProperty, value);
    }

    public double SvgHeightMm
    {
        get => GetValue(SvgHeightMmProperty);
        set => SetValue(SvgHeightMmProperty, value);
    }

    public double SvgOffsetXMm
    {
        get => GetValue(SvgOffsetXMmProperty);
        set => SetValue(SvgOffsetXMmProperty, value);
    }

    public double SvgOffsetYMm
    {
        get => GetValue(SvgOffsetYMmProperty);
        set => SetValue(SvgOffsetYMmProperty, value);
    }

    public double ContentOffsetX
    {
        get => GetValue(ContentOffsetXProperty);
        set => SetValue(ContentOffsetXProperty, value);
    }

    public double ContentOffsetY
    {
        get => GetValue(ContentOffsetYProperty);
        set => SetValue(ContentOffsetYProperty, value);
    }

    /// <summary>
    /// UpdateSvgFreeze reads its TotalObjectCount to decide whether to freeze, and Escape cancels
    /// its layer reorder while IsReorderingLayers is true.
    /// </summary>
    public SvgLayerManagerViewModel? LayerManager
    {
        get => GetValue(LayerManagerProperty);
        set => SetValue(LayerManagerProperty, value);
    }

    public string CanvasLabel
    {
        get => GetValue(CanvasLabelProperty);
        set => SetValue(CanvasLabelProperty, value);
    }

    public string FileLabel
    {
        get => GetValue(FileLabelProperty);
        set => SetValue(FileLabelProperty, value);
    }

    public SvgWorkspaceEditorViewModel? Editor
    {
        get => GetValue(EditorProperty);
        set => SetValue(EditorProperty, value);
    }

    // Selection overlay brush: the editor's SelectionLayerBrush, falling back to
    // the accent brush.
    public IBrush EffectiveSelectionBrush
    {
        get => GetValue(EffectiveSelectionBrushProperty);
        set => SetValue(EffectiveSelectionBrushProperty, value);
    }

    // Stroke widths for the hit-test and selection adorner layers.
    public double HitStrokeThicknessMm
    {
        get => GetValue(HitStrokeThicknessMmProperty);
        set => SetValue(HitStrokeThicknessMmProperty, value);
    }

    public double SelectionStrokeThicknessMm
    {
        get => GetValue(SelectionStrokeThicknessMmProperty);
        set => SetValue(SelectionStrokeThicknessMmProperty, value);
    }

    public Thickness ToolbarMargin
    {
        get => GetValue(ToolbarMarginProperty);
        set => SetValue(ToolbarMarginProperty, value);
    }

    public HorizontalAlignment ToolbarHorizontalAlignment
    {
        get => GetValue(ToolbarHorizontalAlignmentProperty);
        set => SetValue(ToolbarHorizontalAlignmentProperty, value);
    }

    /// <summary>
    /// Rebuilt for each editor and null when there is no editor; every pointer handler returns
    /// early while it is null.
    /// </summary>
    private SvgSelectionInteractionController? _controller;
    private readonly LayerReorderBarController _layerReorderBar;
    private IDisposable? _toolSubscription;
    private IDisposable? _selectionBrushSubscription;
    /// <summary>
    /// Bumped by every reload, so a load can tell whether a newer one has started while it awaited.
    /// </summary>
    private int _svgLoadGeneration;
    // The source currently shown plus the one it replaced stay alive; every
    // older source is disposed (see ShowSvgSource).
    private SvgSource? _shownSvgSource;
    private SvgSource? _previousSvgSource;

    // Interactive freeze: on large documents the live picture is replaced by a
    // bitmap snapshot during an interaction so it is not redrawn per pan/zoom step.
    private const int FreezeObjectCountThreshold = 1000;
    // Hard cap per axis for the freeze bitmap.
    private const int MaxFreezeBitmapSidePx = 4096;
    /// <summary>
    /// Owned by this control: it is disposed when a new snapshot replaces it or when the freeze
    /// ends.
    /// </summary>
    private RenderTargetBitmap? _freezeBitmap;

    private async void ReloadSvgPicture(string path)
    {
        // Captured before the await so it can be compared with the counter once the background
        // load finishes.
        var generation = ++_svgLoadGeneration;
        if (string.IsNullOrWhiteSpace(path))
        {
            // A blank path clears the picture and still rotates the source pair, so the older
            // source is disposed and the one just shown becomes the previous one.
            SvgControl.Source = null;
            ShowSvgSource(null);
            return;
        }

        SvgSource? loaded;
        try
        {
            // The whole file is read into memory and parsed on a worker thread, so the UI thread
            // never blocks on disk I/O or SVG parsing.
            loaded = await Task.Run(() =>
            {
                using var stream = new MemoryStream(File.ReadAllBytes(path));
                return Avalonia.Svg.Skia.SvgSource.LoadFromStream(stream);
            });
        }
        catch (Exception)
        {
            // On any failure the current picture stays as it is. The generation was still bumped,
            // so an older load that completes later is dropped too.
            return;
        }

        // A newer load started meanwhile; drop this result.
        if (generation != _svgLoadGeneration)
        {
            // This result was never shown, so it is disposed here rather than passed to
            // ShowSvgSource.
            loaded?.Dispose();
            return;
        }

        SvgControl.Source = loaded != null ? new SvgImage { Source = loaded } : null;
        ShowSvgSource(loaded);
    }

    /// <summary>Records the shown SVG source. Only <see cref="_shownSvgSource"/> and <see cref="_previousSvgSource"/> stay alive; the source that falls out of that pair is disposed.</summary>
    private void ShowSvgSource(SvgSource? source)
    {
        // Example: shown A and previous B; ShowSvgSource(C) leaves previous A and shown C, then
        // disposes B. The disposal comes last, after both fields point elsewhere.
        var stale = _previousSvgSource;
        _previousSvgSource = _shownSvgSource;
        _shownSvgSource = source;
        stale?.Dispose();
    }

    /// <summary>
    /// Toggles the SVG freeze. On entering a freeze the live picture is rendered
    /// once into <see cref="_freezeBitmap"/> and shown via the freeze image while
    /// <see cref="SvgControl"/> is hidden; on exit both presentations swap back and
    /// the bitmap is released. Skipped for documents below
    /// <see cref="FreezeObjectCountThreshold"/> objects, while editing text or
    /// transforming, or with an empty size.
    /// </summary>
    internal void UpdateSvgFreeze(bool interacting)
    {
        if (!interacting)
        {
            // This exit path also runs when no freeze is active: the bitmap is then null and the
            // call only makes sure the live control is visible.
            SvgFreezeImage.IsVisible = false;
            SvgControl.IsVisible = true;
            var stale = _freezeBitmap;
            _freezeBitmap = null;
            SvgFreezeImage.Source = null;
            stale?.Dispose();
            return;
        }

        // A missing LayerManager counts as zero objects, so no freeze happens.
        var isLargeDocument = (LayerManager?.TotalObjectCount ?? 0) >= FreezeObjectCountThreshold;
        var editor = Editor;
        var editorBusy = editor is { IsTransforming: true } or { IsEditingTextContent: true };
        var size = new Size(SvgWidthMm, SvgHeightMm);
        if (!isLargeDocument || editorBusy || size.Width <= 0 || size.Height <= 0)
        {
            return;
        }

        // rasterScale is the largest scale that keeps both sides within 4096 px. Example: 200×100
        // mm gives min(20.48, 40.96) = 20.48. With CurrentZoom 2 and RenderScaling 1.5, zoom =
        // min(3, 20.48) = 3, so the bitmap is 600×300 px.
        var rasterScale = Math.Min(MaxFreezeBitmapSidePx / size.Width, MaxFreezeBitmapSidePx / size.Height);
        var zoom = Math.Min(Zoomable.CurrentZoom * (TopLevel.GetTopLevel(this)?.RenderScaling ?? 1), rasterScale);
        var pixelSize = new PixelSize(
            Math.Max(1, (int)Math.Round(size.Width * zoom)),
            Math.Max(1, (int)Math.Round(size.Height * zoom)));
        // A DPI of 96×zoom (288 in the example) makes the bitmap's logical size equal the document
        // size (600 px / 3 = 200), so it lines up with the live control.
        var bitmap = new RenderTargetBitmap(pixelSize, new Vector(96 * zoom, 96 * zoom));
        var savedTransform = SvgControl.RenderTransform;
        // RenderTargetBitmap already renders at its Dpi scale; the control's
        // RenderTransform would otherwise be applied a second time.
        SvgControl.RenderTransform = null;
        try
        {
            bitmap.Render(SvgControl);
        }
        finally
        {
            SvgControl.RenderTransform = savedTransform;
        }

        // The new bitmap is installed and shown before the old one is disposed, so the image never
        // holds a disposed bitmap.
        var previous = _freezeBitmap;
        _freezeBitmap = bitmap;
        SvgFreezeImage.Source = bitmap;
        SvgFreezeImage.IsVisible = true;
        SvgControl.IsVisible = false;
        previous?.Dispose();
    }

    private void OnEditorChanged(SvgWorkspaceEditorViewModel? editor)
    {
        // Both old subscriptions are disposed first, so the previous editor can no longer change
        // this control's tool state or brush.
        _toolSubscription?.Dispose();
        _toolSubscription = null;
        _selectionBrushSubscription?.Dispose();
        _selectionBrushSubscription = null;
        _controller = null;

        if (editor != null)
        {
            // The control's current offsets and canvas size are pushed into the new editor before
            // the controller and subscriptions are built on it.
            editor.ContentOffsetX = ContentOffsetX;
            editor.ContentOffsetY = ContentOffsetY;
            editor.CanvasWidthMm = CanvasWidth;
            editor.CanvasHeightMm = CanvasHeight;
            ApplyToolbarLayout();
            _controller = new SvgSelectionInteractionController(editor);
            _toolSubscription = editor.WhenAnyValue(x => x.ActiveTool)
                .Subscribe(_ => UpdateToolState());
            // WhenAnyValue emits the current value when subscribed, so the brush is set
            // immediately. A null SelectionLayerBrush falls back to the accent brush.
            _selectionBrushSubscription = editor.WhenAnyValue(x => x.SelectionLayerBrush)
                .Subscribe(brush => EffectiveSelectionBrush = brush ?? ResolveAccentBrush());
        }
        else
        {
            EffectiveSelectionBrush = ResolveAccentBrush();
        }

        // This also runs with no editor, which resets the control to Pan behaviour.
        UpdateToolState();
    }

    private IBrush ResolveAccentBrush()
    {
        // Uses the themed DueAccentBrush if it can be found as an IBrush, and DodgerBlue
        // otherwise.
        if (this.TryFindResource("DueAccentBrush", out var resource) && resource is IBrush brush)
        {
            return brush;
        }
        return Brushes.DodgerBlue;
    }

    private void ApplyToolbarLayout()
    {
        // A width of 0 (before the first layout) counts as wide. Example: 1200 is compact, and
        // 1680 or more is wide.
        var isCompact = Bounds.Width > 0 && Bounds.Width < CompactToolbarThreshold;
        ToolbarMargin = isCompact ? CompactToolbarMargin : WideToolbarMargin;
        ToolbarHorizontalAlignment = isCompact ? CompactToolbarAlignment : WideToolbarAlignment;
        if (Editor is { } editor)
        {
            editor.IsCompactToolbar = isCompact;
        }
    }

    private void UpdateToolState()
    {
        // The Pan tool pans with the left button. Every other tool pans with the middle button,
        // which leaves the left button for selecting and drawing.
        var tool = Editor?.ActiveTool ?? SvgCanvasTool.Pan;
        Zoomable.PanButton = tool == SvgCanvasTool.Pan ? ButtonName.Left : ButtonName.Middle;
        var innerCanvas = Zoomable.InnerCanvas;
        if (innerCanvas == null)
        {
            return;
        }

        // Any tool not listed, such as Rectangle, Ellipse, Line or Polygon, gets a crosshair.
        var cursorType = tool switch
        {
            SvgCanvasTool.Select => StandardCursorType.Arrow,
            SvgCanvasTool.EditNodes => StandardCursorType.Arrow,
            SvgCanvasTool.Pan => StandardCursorType.Hand,
            SvgCanvasTool.Text => StandardCursorType.Ibeam,
            _ => StandardCursorType.Cross,
        };
        innerCanvas.Cursor = new Cursor(cursorType);
    }

    private void InnerCanvas_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var innerCanvas = Zoomable.InnerCanvas;
        if (_controller == null || innerCanvas == null)
        {
            return;
        }

        // Positions are taken relative to the inner canvas, which is the coordinate space the hit
        // tests and controller expect.
        var point = e.GetCurrentPoint(innerCanvas);
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        // In node editing, a double-click on a segment inserts a node and a double-click on a node
        // toggles its smoothness. If insertion fails or nothing is hit, the press falls through to
        // the normal handling below.
        if (e.ClickCount == 2 && Editor is { IsNodeEditActive: true, NodeEdit: not null } nodeEditor)
        {
            var hit = nodeEditor.HitTestNodes(point.Position, Zoomable.CurrentZoom);
            if (hit.Kind == NodeHitKind.Segment && nodeEditor.InsertNodeAt(hit))
            {
                e.Handled = true;
                return;
            }
            if (hit.Kind == NodeHitKind.Node)
            {
                nodeEditor.ToggleNodeSmooth(hit.Node);
                e.Handled = true;
                return;
            }
        }

        // The object hit test uses HitStrokeThicknessMm as its stroke tolerance. The result is
        // used both for text detection and by the controller.
        var hitObject = Editor!.HitTestObjectAt(point.Position, HitStrokeThicknessMm);
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        var textObject = ResolveTextObjectAt(hitObject, point.Position);

        // Double-click on text with the select tool starts inline text editing.
        if (e.ClickCount == 2
            && Editor is { ActiveTool: SvgCanvasTool.Select } selectEditor
            && textObject != null
            && selectEditor.BeginTextContentEdit(textObject, false))
        {
            selectEditor.ActiveTool = SvgCanvasTool.Text;
            // Focus and SelectAll are posted so they run after this pointer event has been
            // handled, not during it.
            Dispatcher.UIThread.Post(() =>
            {
                InlineTextEditor.Focus();
                InlineTextEditor.SelectAll();
            });
            e.Handled = true;
            return;
        }

        if (Editor is { ActiveTool: SvgCanvasTool.Text } textEditor
            && textObject != null
            && textEditor.BeginTextContentEdit(textObject, false))
        {
            // The caret index is computed from the click point now; only the focus change is
            // deferred.
            var caret = textEditor.CaretIndexForCanvasPoint(point.Position);
            Dispatcher.UIThread.Post(() =>
            {
                InlineTextEditor.Focus();
                InlineTextEditor.CaretIndex = caret;
            });
            e.Handled = true;
            return;
        }

        // The pointer is captured only when the controller takes the press, so that drag continues
        // to receive moves outside the canvas.
        if (_controller.PointerDown(point.Position, hitObject, Zoomable.CurrentZoom, shift))
        {
            e.Pointer.Capture(innerCanvas);
            e.Handled = true;
        }
    }

    private void InnerCanvas_PointerMoved(object? sender, PointerEventArgs e)
    {
        var innerCanvas = Zoomable.InnerCanvas;
        if (_controller == null || innerCanvas == null)
        {
            return;
        }

        var position = e.GetPosition(innerCanvas);
        // The Control modifier is passed on to the controller on every move.
        var control = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        _controller.PointerMove(position, control);
        UpdateHoverCursor(innerCanvas, position);
    }

    private void InnerCanvas_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        var innerCanvas = Zoomable.InnerCanvas;
        if (_controller == null || innerCanvas == null)
        {
            return;
        }

        // Only a left-button release ends a gesture, matching the left-button filter in
        // PointerPressed.
        if (e.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }

        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // The tool and selection are read before PointerUp, because PointerUp can change the
        // selection.
        var wasTextTool = Editor?.ActiveTool == SvgCanvasTool.Text;
        var previousSelection = Editor?.LayerManager.SelectedObject;
        _controller.PointerUp(e.GetPosition(innerCanvas), shift);
        e.Pointer.Capture(null);

        // With the text tool, a newly selected text element goes straight into editing.
        if (wasTextTool && Editor is { } editor)
        {
            var selected = editor.LayerManager.SelectedObject;
            // Editing starts only for an SvgText that PointerUp newly selected; releasing on text
            // that was already selected does nothing here.
            if (selected != null
                && selected.Element is global::Svg.SvgText
                && selected != previousSelection
                && editor.BeginTextContentEdit(selected, true))
            {
                Dispatcher.UIThread.Post(() => InlineTextEditor.Focus());
            }
        }
    }

    private void InnerCanvas_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // When capture is lost, the gesture ends through Cancel instead of PointerUp.
        _controller?.Cancel();
    }

    private void SvgWorkspaceCanvas_KeyDown(object? sender, KeyEventArgs e)
    {
        // A layer reorder in progress is cancelled before the editor is checked, so this works
        // even without an editor.
        if (e.Key == Key.Escape && e.Source is not TextBox
            && LayerManager is { IsReorderingLayers: true } layerManager)
        {
            layerManager.CancelLayerReorder();
            e.Handled = true;
            return;
        }

        var editor = Editor;
        // Keys typed into a TextBox, such as the inline text editor, are never treated as canvas
        // shortcuts.
        if (editor == null || e.Source is TextBox)
        {
            return;
        }

        if (editor.IsNodeEditActive && HandleNodeEditKey(editor, e))
        {
            e.Handled = true;
            return;
        }

        // Arrow keys are always marked handled, even when DeltaFor returns no delta, so they never
        // reach focus navigation.
        if (e.Key is Key.Left or Key.Up or Key.Right or Key.Down)
        {
            if (KeyboardNudge.DeltaFor(e.Key, e.KeyModifiers) is { } delta)
            {
                editor.NudgeSelection(delta.X, delta.Y);
            }
            e.Handled = true;
            return;
        }

        // Control combinations not in this switch return unhandled and never reach the
        // single-letter tool keys, so Ctrl+S does not switch the tool.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            switch (e.Key)
            {
                case Key.Z:
                    editor.Undo();
                    e.Handled = true;
                    return;
                case Key.Y:
                    editor.Redo();
                    e.Handled = true;
                    return;
                case Key.G:
                    if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                    {
                        editor.UngroupSelection();
                    }
                    else
                    {
                        editor.GroupSelection();
                    }
                    e.Handled = true;
                    return;
                case Key.C:
                    editor.CopySelection();
                    e.Handled = true;
                    return;
                case Key.V:
                    // Pastes at the pointer's current canvas position in mm. The async call is
                    // started and not awaited.
                    PasteAtAsync(editor, Zoomable.PointerCanvasPositionMm);
                    e.Handled = true;
                    return;
                case Key.A:
                    // Select-all needs Control alone (no other modifier), the Select tool and no
                    // drag in progress; otherwise the key is left unhandled.
                    if (e.KeyModifiers == KeyModifiers.Control
                        && editor.ActiveTool == SvgCanvasTool.Select
                        && !editor.IsDragging)
                    {
                        editor.SelectAllObjects();
                        e.Handled = true;
                    }
                    return;
            }
            return;
        }

        switch (e.Key)
        {
            case Key.Escape:
                _controller?.HandleEscape();
                e.Handled = true;
                return;
            case Key.Delete:
                // Delete is ignored during a drag and is then left unhandled.
                if (!editor.IsDragging)
                {
                    editor.DeleteSelection();
                    e.Handled = true;
                }
                return;
            // Plain letter keys switch the active tool; the ActiveTool subscription then updates
            // the cursor and pan button.
            case Key.S:
                editor.ActiveTool = SvgCanvasTool.Select;
                e.Handled = true;
                return;
            case Key.H:
                editor.ActiveTool = SvgCanvasTool.Pan;
                e.Handled = true;
                return;
            case Key.R:
                editor.ActiveTool = SvgCanvasTool.Rectangle;
                e.Handled = true;
                return;
            case Key.E:
                editor.ActiveTool = SvgCanvasTool.Ellipse;
                e.Handled = true;
                return;
            case Key.L:
                editor.ActiveTool = SvgCanvasTool.Line;
                e.Handled = true;
                return;
            case Key.P:
                editor.ActiveTool = SvgCanvasTool.Polygon;
                e.Handled = true;
                return;
            case Key.T:
                editor.ActiveTool = SvgCanvasTool.Text;
                e.Handled = true;
                return;
            case Key.N:
                editor.ActiveTool = SvgCanvasTool.EditNodes;
                e.Handled = true;
                return;
        }
    }
}
