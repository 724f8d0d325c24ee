/*
 * Declares the styled properties of the SVG workspace canvas and handles its keyboard, pointer,
 * toolbar and context-menu input. Most handlers do nothing when Editor is null, and otherwise call
 * the editor view model, the Zoomable control or ToolbarPager. Key presses in node-edit mode
 * become editor node commands. The inline text editor commits on Enter or lost focus and cancels
 * on Escape. Hover and right-click both hit-test at the pointer position; the right-click result
 * chooses between an object menu and a canvas menu. Zoom changes recompute the hit and selection
 * stroke widths in millimetres so they stay the same size on screen.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DorleLix.Modules.Shared.Components.SvgLayerManager;
using DorleLix.Modules.Shared.Features.Svg.NodeEdit;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using Serilog;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using ReactiveUI;
using Svg;
using Svg.Skia;
using SkiaSharp;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

public partial class SvgWorkspaceCanvas
{
    /// <summary>
    /// The defaults give a 600 by 400 canvas shown at an initial zoom of 0.2.
    /// </summary>
    public static readonly StyledProperty<double> CanvasWidthProperty =
        AvaloniaProperty.Register<SvgWorkspaceCanvas, double>(nameof(CanvasWidth), 600);

    public static readonly StyledProperty<double> CanvasHeightProperty =
        AvaloniaProperty.Register<SvgWorkspaceCanvas, double>(nameof(CanvasHeight), 400);

    public static readonly StyledProperty<double> InitialZoomProperty =
        AvaloniaProperty.Register<SvgWorkspaceCanvas, double>(nameof(InitialZoom), 0.2);

    /// <summary>
    /// Both coordinate flags are registered without a default value, so they start as false.
    /// </summary>
    public static readonly StyledProperty<bool> UseCenteredOriginCoordinatesProperty =
        AvaloniaProperty.Register<SvgWorkspaceCanvas, bool>(nameof(UseCenteredOriginCoordinates));

    public static readonly StyledProperty<bool> UseInvertedYCoordinatesProperty =
        AvaloniaProperty.Register<SvgWorkspaceCanvas, bool>(nameof(UseInvertedYCoordinates));

    public static readonly StyledProperty<string?> SvgSourceProperty =
        AvaloniaProperty.Register<SvgWorkspaceCanvas, string?>(nameof(SvgSource));

    /// <summary>
    /// The SVG size defaults to 1 by 1 rather than 0.
    /// </summary>
    public static readonly StyledProperty<double> SvgWidthMmProperty =
        AvaloniaProperty.Register<SvgWorkspaceCanvas, double>(nameof(SvgWidthMm), 1);

    public static readonly StyledProperty<double> SvgHeightMmProperty =
        AvaloniaProperty.Register<SvgWorkspaceCanvas, double>(nameof(SvgHeightMm), 1);

    public static readonly StyledProperty<double> SvgOffsetXMmProperty =
        AvaloniaProperty.Register<SvgWorkspaceCanvas, double>(nameof(SvgOffsetXMm), 0);

    public static readonly StyledProperty<double> SvgOffsetYMmProperty =
        AvaloniaProperty.Register<SvgWorkspaceCanvas, double>(nameof(SvgOffsetYMm), 0);

    /// <summary>
    /// ResolveTextObjectAt subtracts these offsets from a canvas point to get the content-space
    /// point that text geometry is tested against.
    /// </summary>
    public static readonly StyledProperty<double> ContentOffsetXProperty =
        AvaloniaProperty.Register<SvgWorkspaceCanvas, double>(nameof(ContentOffsetX), 0);

    public static readonly StyledProperty<double> ContentOffsetYProperty =
        AvaloniaProperty.Register<SvgWorkspaceCanvas, double>(nameof(ContentOffsetY), 0);

    public static readonly StyledProperty<SvgLayerManagerViewModel?> LayerManagerProperty =
        AvaloniaProperty.Register<SvgWorkspaceCanvas, SvgLayerManagerViewModel?>(nameof(LayerManager));

    public static readonly StyledProperty<string?> CanvasLabelProperty =
        AvaloniaProperty.Register<SvgWorkspaceCanvas, string?>(nameof(CanvasLabel));

    public static readonly StyledProperty<string?> FileLabelProperty =
        AvaloniaProperty.Register<SvgWorkspaceCanvas, string?>(nameof(FileLabel));

    public static readonly StyledProperty<SvgWorkspaceEditorViewModel?> EditorProperty =
        AvaloniaProperty.Register<SvgWorkspaceCanvas, SvgWorkspaceEditorViewModel?>(nameof(Editor));

    public static readonly StyledProperty<IBrush> EffectiveSelectionBrushProperty =
        AvaloniaProperty.Register<SvgWorkspaceCanvas, IBrush>(nameof(EffectiveSelectionBrush), Brushes.DodgerBlue);

    /// <summary>
    /// UpdateStrokeThicknesses overwrites this with 6 divided by the zoom, so the default 6.0
    /// equals that formula at zoom 1; the context-menu handler passes it to the object hit test as
    /// the stroke tolerance.
    /// </summary>
    public static readonly StyledProperty<double> HitStrokeThicknessMmProperty =
        AvaloniaProperty.Register<SvgWorkspaceCanvas, double>(nameof(HitStrokeThicknessMm), 6.0);

    public static readonly StyledProperty<double> SelectionStrokeThicknessMmProperty =
        AvaloniaProperty.Register<SvgWorkspaceCanvas, double>(nameof(SelectionStrokeThicknessMm), 1.25);

    /// <summary>
    /// The wide and compact layouts differ only in the left margin (16 against 4) and in alignment
    /// (center against left); the wide values are the registered defaults of ToolbarMarginProperty
    /// and ToolbarHorizontalAlignmentProperty.
    /// </summary>
    private static readonly Thickness WideToolbarMargin = new(16, 4, 16, 4);
    private static readonly Thickness CompactToolbarMargin = new(4, 4, 16, 4);
    public static readonly GridLength SelectionToolbarReservedWidth = new(46);
   
    private static readonly HorizontalAlignment WideToolbarAlignment = HorizontalAlignment.Center;
    private static readonly HorizontalAlignment CompactToolbarAlignment = HorizontalAlignment.Left;
    public static readonly StyledProperty<Thickness> ToolbarMarginProperty =
    AvaloniaProperty.Register<SvgWorkspaceCanvas, Thickness>(
        nameof(ToolbarMargin),
        WideToolbarMargin);

    public static readonly StyledProperty<HorizontalAlignment> ToolbarHorizontalAlignmentProperty =
        AvaloniaProperty.Register<SvgWorkspaceCanvas, HorizontalAlignment>(
            nameof(ToolbarHorizontalAlignment),
            WideToolbarAlignment);

    /// <summary>
    /// Maps a key press in node editing to an editor command and returns true when the key was
    /// consumed, or false so the caller can handle it further.
    /// </summary>
    private static bool HandleNodeEditKey(SvgWorkspaceEditorViewModel editor, KeyEventArgs e)
    {
        bool ctrlHeld = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool shiftHeld = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        switch (e.Key)
        {
            case Key.Left:
            case Key.Right:
            case Key.Up:
            case Key.Down:
                {
                    // Shift takes precedence over Alt, so Shift+Alt still gives the coarse step;
                    // with neither modifier the step is 1.0.
                    double step = shiftHeld ? NodeNudgeCoarseStepMm : e.KeyModifiers.HasFlag(KeyModifiers.Alt) ? NodeNudgeFineStepMm : 1.0;
                    // Only the four arrow keys reach this switch, so the default arm is Down; Up
                    // moves toward negative y.
                    var (dx, dy) = e.Key switch
                    {
                        Key.Left => (-step, 0.0),
                        Key.Right => (step, 0.0),
                        Key.Up => (0.0, -step),
                        _ => (0.0, step),
                    };
                    editor.NudgeNodes(dx, dy);
                    return true;
                }
            case Key.Delete:
            case Key.Back:
                // Delete and Backspace keep the shape by default, and holding Ctrl passes
                // preserveShape false.
                editor.DeleteNodes(preserveShape: !ctrlHeld);
                return true;
            case Key.Insert:
                editor.InsertNodes();
                return true;
            // Only Ctrl+A selects all nodes; a plain A breaks out of the switch and returns false.
            case Key.A:
                if (ctrlHeld)
                {
                    editor.SelectAllNodes();
                    return true;
                }
                break;
            // J without Ctrl merges the nodes, Shift+J joins them without merging, and Ctrl+J is
            // left unhandled.
            case Key.J:
                if (!ctrlHeld)
                {
                    editor.JoinNodes(merge: !shiftHeld);
                    return true;
                }
                break;
            case Key.B:
                if (!ctrlHeld && !shiftHeld)
                {
                    editor.BreakNodes();
                    return true;
                }
                break;
            // The node-kind and segment shortcuts (C, S, Y, L, U) need Shift without Ctrl; any
            // other combination falls through to false.
            case Key.C:
                if (shiftHeld && !ctrlHeld)
                {
                    editor.SetNodeKind(PathNodeKind.Cusp);
                    return true;
                }
                break;
            case Key.S:
                if (shiftHeld && !ctrlHeld)
                {
                    editor.SetNodeKind(PathNodeKind.Smooth);
                    return true;
                }
                break;
            case Key.Y:
                if (shiftHeld && !ctrlHeld)
                {
                    editor.SetNodeKind(PathNodeKind.Symmetric);
                    return true;
                }
                break;
            case Key.L:
                if (shiftHeld && !ctrlHeld)
                {
                    editor.SegmentsToLines();
                    return true;
                }
                break;
            case Key.U:
                if (shiftHeld && !ctrlHeld)
                {
                    editor.SegmentsToCurves();
                    return true;
                }
                break;
        }

        return false;
    }

    /// <summary>
    /// Pastes at the given point, or with a null target when none is known, and passes the visible
    /// canvas rect along; any exception from the paste is caught and dropped, so the context-menu
    /// callback never rethrows.
    /// </summary>
    private async Task PasteAtAsync(SvgWorkspaceEditorViewModel editor, Point? targetCanvasMm)
    {
        try
        {
            await editor.PasteClipboardAsync(targetCanvasMm, Zoomable.VisibleCanvasRectMm);
        }
        catch
        {
        }
    }

    private void InlineTextEditor_KeyDown(object? sender, KeyEventArgs e)
    {
        if (Editor is not { } editor)
        {
            return;
        }

        // Ctrl+Enter inserts a line break only when the sender is a TextBox; a plain Enter commits
        // the edit, and both commit and Escape return keyboard focus to Zoomable.
        if (e.Key == Key.Enter)
        {
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control)
                && sender is TextBox textBox)
            {
                InsertLineBreak(textBox);
                e.Handled = true;
                return;
            }

            editor.CommitTextContentEdit();
            Zoomable.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            editor.CancelTextContentEdit();
            Zoomable.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Inserts '\n' at the caret (replacing any selection) and moves the caret after it,
    /// giving the multi-line SvgText editor its line-break.
    /// </summary>
    private static void InsertLineBreak(TextBox textBox)
    {
        string current = textBox.Text ?? string.Empty;
        // Min and Max order the two ends so a backward selection works too, for example text
        // "abcd" with SelectionStart 3 and SelectionEnd 1 becomes "a\nd" with the caret at 2.
        int selectionStart = Math.Min(textBox.SelectionStart, textBox.SelectionEnd);
        int selectionEnd = Math.Max(textBox.SelectionStart, textBox.SelectionEnd);
        textBox.Text = current.Substring(0, selectionStart) + "\n" + current.Substring(selectionEnd);
        textBox.CaretIndex = selectionStart + 1;
    }

    /// <summary>
    /// Losing focus commits the edit rather than cancelling it.
    /// </summary>
    private void InlineTextEditor_LostFocus(object? sender, RoutedEventArgs e)
    {
        Editor?.CommitTextContentEdit();
    }

    private void ZoomIn_Click(object? sender, RoutedEventArgs e)
    {
        Zoomable.ZoomInStep();
    }

    private void ZoomOut_Click(object? sender, RoutedEventArgs e)
    {
        Zoomable.ZoomOutStep();
    }

    private void FitSelection_Click(object? sender, RoutedEventArgs e)
    {
        // Does nothing when the editor reports no selection bounds.
        if (Editor?.SelectionBoundsCanvasMm is { } selection)
        {
            Zoomable.FitRect(selection);
        }
    }

    private void FitCanvas_Click(object? sender, RoutedEventArgs e)
    {
        Zoomable.FitCanvas();
    }

    private void ToggleGrid_Click(object? sender, RoutedEventArgs e)
    {
        Zoomable.ToggleGrid();
    }

    private void ToolbarPagerPrevious_Click(object? sender, RoutedEventArgs e)
    {
        ToolbarPager.GoPrevious();
    }

    private void ToolbarPagerNext_Click(object? sender, RoutedEventArgs e)
    {
        ToolbarPager.GoNext();
    }

    /// <summary>
    /// Switches the editor to the Size toolbar group and marks the press handled even when Editor
    /// is null; the Position and Rotation handlers below follow the same pattern.
    /// </summary>
    private void SizeSlice_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (Editor is { } editor)
        {
            editor.ActiveToolbarGroup = SvgToolbarGroup.Size;
        }

        e.Handled = true;
    }

    private void PositionSlice_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (Editor is { } editor)
        {
            editor.ActiveToolbarGroup = SvgToolbarGroup.Position;
        }

        e.Handled = true;
    }

    private void RotationSlice_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (Editor is { } editor)
        {
            editor.ActiveToolbarGroup = SvgToolbarGroup.Rotation;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Chooses the cursor for the point under the pointer and leaves it unchanged while a drag
    /// gesture is running or when the tool is neither EditNodes nor Select.
    /// </summary>
    private void UpdateHoverCursor(Canvas canvas, Point positionMm)
    {
        if (_controller is null || Editor is not { } editor)
        {
            return;
        }

        if (editor.ActiveTool == SvgCanvasTool.EditNodes && !_controller.IsDraggingGesture)
        {
            // In node editing, nodes and handles show a cross, segments a hand, and anything else
            // an arrow.
            var hit = editor.HitTestNodes(positionMm, Zoomable.CurrentZoom);
            canvas.Cursor = new Cursor(hit.Kind switch
            {
                NodeHitKind.Node or NodeHitKind.Handle => StandardCursorType.Cross,
                NodeHitKind.Segment => StandardCursorType.Hand,
                _ => StandardCursorType.Arrow,
            });
            return;
        }

        if (_controller.IsDraggingGesture || editor.ActiveTool != SvgCanvasTool.Select)
        {
            return;
        }

        // With the Select tool, the cursor comes from the selection handle under the pointer, if
        // any.
        var handle = _controller.HitTestHandle(positionMm, Zoomable.CurrentZoom);
        canvas.Cursor = new Cursor(GetHandleCursor(handle, editor.HandleMode));
    }

    /// <summary>
    /// With no handle the cursor is an arrow, in Rotate mode every handle shows SizeAll, and
    /// otherwise corners get diagonal cursors while the default arm covers Top and Bottom.
    /// </summary>
    private static StandardCursorType GetHandleCursor(HandlePosition? handle, SelectionHandleMode mode)
    {
        if (handle is null)
        {
            return StandardCursorType.Arrow;
        }

        if (mode == SelectionHandleMode.Rotate)
        {
            return StandardCursorType.SizeAll;
        }

        return handle.Value switch
        {
            HandlePosition.TopLeft => StandardCursorType.TopLeftCorner,
            HandlePosition.TopRight => StandardCursorType.TopRightCorner,
            HandlePosition.BottomLeft => StandardCursorType.BottomLeftCorner,
            HandlePosition.BottomRight => StandardCursorType.BottomRightCorner,
            HandlePosition.Right or HandlePosition.Left => StandardCursorType.SizeWestEast,
            _ => StandardCursorType.SizeNorthSouth,
        };
    }

    /// <summary>
    /// Resolves a hit-tested object down to its containing SvgText for the text editor:
    /// the object itself if it's a text node, otherwise a text child whose rendered
    /// geometry actually contains the canvas point (so the caret lands on the visible glyphs,
    /// not just anywhere on the shared text layer).
    /// </summary>
    private SvgWorkspaceObject? ResolveTextObjectAt(SvgWorkspaceObject hitObject, Point canvasPoint)
    {
        // A group that is not text returns null when no text child contains the point, and a
        // non-group that is not text always returns null.
        if (hitObject is null)
        {
            return null;
        }

        if (hitObject.Element is SvgText)
        {
            return hitObject;
        }

        if (!hitObject.IsGroup)
        {
            return null;
        }

        // Geometry lives in the content coordinate space, offset by ContentOffsetX/Y from the canvas.
        Point localPoint = new(canvasPoint.X - ContentOffsetX, canvasPoint.Y - ContentOffsetY);
        // For example canvas point (50, 30) with content offsets (10, 5) is tested as (40, 25).
        return FindTextObjectAt(hitObject, localPoint);
    }

    /// <summary>
    /// Walks the children in order and recurses into nested groups; a text child matches when any
    /// of its overlay hit geometries fill-contains the point, and each later match overwrites an
    /// earlier one, so the last match in child order is returned, or null when none match.
    /// </summary>
    private static SvgWorkspaceObject? FindTextObjectAt(SvgWorkspaceObject group, Point localPoint)
    {
        SvgWorkspaceObject? deepest = null;
        foreach (SvgWorkspaceObject child in group.Children)
        {
            if (child.Element is SvgText)
            {
                foreach (var geometry in child.OverlayHitGeometries)
                {
                    if (geometry.FillContains(localPoint))
                    {
                        deepest = child;
                        break;
                    }
                }

                continue;
            }

            if (child.IsGroup)
            {
                SvgWorkspaceObject? match = FindTextObjectAt(child, localPoint);
                if (match is not null)
                {
                    deepest = match;
                }
            }
        }

        return deepest;
    }

    private void InnerCanvas_ContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (Zoomable.InnerCanvas is not { } canvas || LayerManager is not { } vm)
        {
            return;
        }

        // A context menu takes focus away from the in-place text editor's TextBox; commit any
        // open text edit first so it persists instead of being discarded as "unfocused".
        Editor?.CommitTextContentEdit();

        // Uses the event position relative to the inner canvas when the event supplies one, and
        // otherwise falls back to Zoomable's last pointer position, which may be null.
        var clickCanvasMm = e.TryGetPosition(canvas, out var pos)
            ? pos
            : Zoomable.PointerCanvasPositionMm;
        // With no point or no editor there is no hit, and the canvas menu is built instead of the
        // object menu.
        var hitObject = clickCanvasMm is { } point && Editor is { } hitEditor
            ? hitEditor.HitTestObjectAt(point, HitStrokeThicknessMm)
            : null;

        ContextMenu? menu;
        if (hitObject is not null)
        {
            // Right-clicking an unselected object makes it the only selection, while an object
            // already selected keeps the existing selection for the menu's actions.
            if (!hitObject.IsSelected)
            {
                vm.SelectOnly(hitObject);
            }

            SvgWorkspaceEditorViewModel? editor = Editor;
            // Each editor-dependent action is null when there is no editor; ReactiveUI command
            // Execute returns an observable that runs only when subscribed, hence the Subscribe
            // calls.
            menu = SvgObjectContextMenuBuilder.Build(
                hitObject,
                vm,
                editor is not null ? editor.CopySelection : null,
                editor is not null ? () => PasteAtAsync(editor, clickCanvasMm) : null,
                editor?.CanTraceSelectedImage == true,
                editor is not null ? () => editor.TraceImageCommand.Execute().Subscribe() : null,
                editor?.CanEditNodes == true,
                editor is not null ? editor.BeginNodeEditing : null,
                editor?.CanApplyBooleanOperation == true,
                editor is not null ? operation => editor.BooleanOperationCommand.Execute(operation).Subscribe() : null,
                editor?.CanConvertToPath == true,
                editor is not null ? () => editor.ConvertToPathCommand.Execute().Subscribe() : null);
        }
        else
        {
            SvgWorkspaceEditorViewModel? editor = Editor;
            // The empty-area menu gets the layer manager and, when an editor exists, a paste
            // action aimed at the clicked point.
            menu = SvgObjectContextMenuBuilder.BuildCanvasMenu(
                vm,
                editor is not null ? () => PasteAtAsync(editor, clickCanvasMm) : null);
        }

        // The menu is opened on the inner canvas and the request is marked handled.
        menu.Open(canvas);
        e.Handled = true;
    }

    private SvgLayerManagerViewModel? GetLayerManager()
    {
        return LayerManager;
    }

    private void OnToolbarBoundsChanged(Rect bounds)
    {
        ApplyToolbarLayout();
    }

    /// <summary>
    /// Clamping zoom to 0.0001 avoids a division by zero; at zoom 0.5 the hit stroke becomes 12 mm,
    /// and at zoom 0 it becomes 60000 mm.
    /// </summary>
    private void UpdateStrokeThicknesses(double zoom)
    {
        double safeZoom = Math.Max(zoom, 0.0001);
        HitStrokeThicknessMm = 6.0 / safeZoom;
        SelectionStrokeThicknessMm = SelectionStrokePx / safeZoom;
    }

    /// <summary>
    /// These sync methods copy the value to the current editor and are a no-op while Editor is
    /// null.
    /// </summary>
    private void SyncEditorContentOffsetX(double x)
    {
        if (Editor is { } editor)
        {
            editor.ContentOffsetX = x;
        }
    }

    private void SyncEditorContentOffsetY(double y)
    {
        if (Editor is { } editor)
        {
            editor.ContentOffsetY = y;
        }
    }

    private void SyncEditorCanvasWidth(double width)
    {
        if (Editor is { } editor)
        {
            editor.CanvasWidthMm = width;
        }
    }
}
