/*
 * Handles shape parameter editing, image and SVG import, whole-image tracing and the start of
 * move/scale/rotate drags for the workspace editor. Selection helpers turn a single selected
 * object into an editable rectangle or polygon. The sync methods write its values into fields
 * while _syncingFields is set, so ApplyPolygonSides and ApplyShapeCornerRadius ignore those
 * writes. Edits change the SVG element in place or swap in a new element, record an undo operation
 * through _layerManager.RecordHistory, then commit or rebuild layers and reselect. Imports map the
 * target layer's group coordinates to millimetres so new content lands in the work area. Drags
 * store a kind and a start point, BeginPreview captures geometry or bounds, and UpdateDrag turns
 * the current point into a preview matrix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DorleLix.Modules.Shared.Components.SvgLayerManager;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Svg.SvgFormatter;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using Svg;
using Svg.Pathing;
using Svg.Transforms;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

public partial class SvgWorkspaceEditorViewModel
{
    /// <summary>
    /// A readable SvgPolygon gets corner radius 0, and an SvgPath that SvgShapeFactory reads as a
    /// rounded polygon keeps the radius it reports. Any other element, a failed read, or a
    /// selection of zero or several objects gives null.
    /// </summary>
    private EditablePolygon? SelectedEditablePolygon()
    {
        // The list pattern [var target] matches only when exactly one object is selected.
        if (_layerManager.SelectedObjects is not [var target])
        {
            return null;
        }

        if (target.Element is SvgPolygon polygon)
        {
            var shape = SvgShapeFactory.TryReadPolygon(polygon);
            if (shape != null)
            {
                return new EditablePolygon(target, polygon, shape.Value, 0);
            }
        }

        if (target.Element is SvgPath path)
        {
            var rounded = SvgShapeFactory.TryReadRoundedPolygon(path);
            if (rounded != null)
            {
                return new EditablePolygon(target, path, rounded.Value.Item1, rounded.Value.Item2);
            }
        }

        return null;
    }

    /// <summary>选中恰好一个矩形时返回它。</summary>
    private (SvgWorkspaceObject Object, SvgRectangle Rect)? SelectedEditableRectangle()
    {
        // Same exactly-one rule, and only an SvgRectangle element qualifies.
        if (_layerManager.SelectedObjects is not [var target] || target.Element is not SvgRectangle rect)
        {
            return null;
        }

        return (target, rect);
    }

    private void SyncPolygonFieldFromSelection()
    {
        var selected = SelectedEditablePolygon();
        // Editing is disabled whenever the selection is not an editable polygon, and the field
        // keeps its last value.
        CanEditPolygonSides = selected != null;
        if (selected == null)
        {
            return;
        }

        _syncingFields = true;
        try
        {
            PolygonSides = selected.Value.Shape.Sides;
        }
        finally
        {
            // The finally block clears the guard even if the property setter throws, so later user
            // edits are not silently ignored.
            _syncingFields = false;
        }
    }

    private void SyncShapeCornerRadiusFieldFromSelection()
    {
        double? radiusMm = null;
        // A rectangle is checked before a polygon. Only CornerRadiusX is read because
        // ApplyRectangleCornerRadius always writes X and Y equal.
        if (SelectedEditableRectangle() is { } rect)
        {
            radiusMm = rect.Rect.CornerRadiusX.Value * ComputeMmPerUserUnit(rect.Rect);
        }
        else if (SelectedEditablePolygon() is { } polygon)
        {
            radiusMm = polygon.CornerRadius * ComputeMmPerUserUnit(polygon.Element);
        }

        CanEditShapeCornerRadius = radiusMm != null;
        if (radiusMm == null)
        {
            return;
        }

        _syncingFields = true;
        try
        {
            // The value is shown to two decimals, so 1.23456 mm appears as 1.23.
            ShapeCornerRadiusMm = Math.Round(radiusMm.Value, 2);
        }
        finally
        {
            _syncingFields = false;
        }
    }

    /// <summary>多边形边数变更：重建几何，回写撤销操作；圆角多边形保持当前圆角重建路径数据。</summary>
    private void ApplyPolygonSides(int sides)
    {
        if (_syncingFields)
        {
            return;
        }

        var facade = _layerManager.SelectedSvg;
        if (facade?.Formatter?.SvgDoc == null || SelectedEditablePolygon() is not { } selected)
        {
            return;
        }

        // Clamping comes before the comparison, so a request that clamps to the current count
        // changes nothing and records no history.
        var clamped = SvgShapeFactory.ClampPolygonSides(sides);
        if (clamped == selected.Shape.Sides)
        {
            return;
        }

        // The existing corner radius is passed on, so a rounded path stays rounded with the new
        // side count.
        RebuildSelectedPolygon(facade, selected, clamped, selected.CornerRadius);
    }

    /// <summary>形状圆角变更：作用于选中的矩形或多边形。</summary>
    private void ApplyShapeCornerRadius(double mm)
    {
        if (_syncingFields)
        {
            return;
        }

        var facade = _layerManager.SelectedSvg;
        if (facade?.Formatter?.SvgDoc == null)
        {
            return;
        }

        if (SelectedEditableRectangle() is { } rect)
        {
            ApplyRectangleCornerRadius(facade, rect, mm);
            return;
        }

        if (SelectedEditablePolygon() is { } polygon)
        {
            // Millimetres go back to local units with the same factor used when syncing. At 0.5 mm
            // per unit, 2 mm becomes 4 units. A radius of 0 makes RebuildSelectedPolygon replace a
            // rounded path with a plain SvgPolygon.
            RebuildSelectedPolygon(facade, polygon, polygon.Shape.Sides,
                mm / ComputeMmPerUserUnit(polygon.Element));
        }
    }

    /// <summary>矩形角半径（局部单位，x/y 等值）原地改写并记录撤销。</summary>
    private void ApplyRectangleCornerRadius(
        SvgModuleFacade facade, (SvgWorkspaceObject Object, SvgRectangle Rect) selected, double mm)
    {
        var (target, rect) = selected;
        // The local radius is limited by SvgShapeFactory using the rectangle's width and height
        // before it is stored.
        var local = SvgShapeFactory.ClampRectangleCornerRadius(rect.Width.Value, rect.Height.Value,
            mm / ComputeMmPerUserUnit(rect));
        var radius = new SvgUnit(SvgUnitType.User, (float)local);
        var oldX = rect.CornerRadiusX;
        var oldY = rect.CornerRadiusY;
        // If both radii already equal the new value, the method returns early and adds no empty
        // undo entry.
        if (radius.Equals(oldX) && radius.Equals(oldY))
        {
            return;
        }

        rect.CornerRadiusX = radius;
        rect.CornerRadiusY = radius;
        // Old X and Y are recorded separately because they may differ before this edit makes them
        // equal.
        _layerManager.RecordHistory(new RectangleCornerRadiusOperation(rect, oldX, oldY, radius, radius));
        CommitGeometryMutation(facade, new[] { target });
    }

    private void RebuildSelectedPolygon(SvgModuleFacade facade, EditablePolygon selected, int sides, double cornerRadiusLocal)
    {
        // The element type and whether the radius is above 0 select one of three paths: points
        // rewritten in place, path data rewritten in place, or the element replaced when its type
        // must change.
        var isPath = selected.Element is SvgPath;
        var rounded = cornerRadiusLocal > 0;

        SvgVisualElement replacement;
        if (!isPath && !rounded)
        {
            var polygon = (SvgPolygon)selected.Element;
            var oldPoints = polygon.Points;
            var newPoints = SvgShapeFactory.BuildPolygonPoints(selected.Shape, sides);
            polygon.Points = newPoints;
            _layerManager.RecordHistory(new PolygonPointsOperation(polygon, oldPoints, newPoints));
            CommitGeometryMutation(facade, new[] { selected.Object });
            return;
        }

        if (isPath && rounded)
        {
            var path = (SvgPath)selected.Element;
            var oldData = path.PathData;
            // A whole rounded path element is built only to take its PathData, so the existing
            // path element and its attributes are kept.
            var newData = SvgShapeFactory.BuildRoundedPolygon(selected.Shape, sides, cornerRadiusLocal).PathData;
            path.PathData = newData;
            _layerManager.RecordHistory(new PolygonPathDataOperation(path, oldData, newData));
            CommitGeometryMutation(facade, new[] { selected.Object });
            return;
        }

        // A type change needs an SvgGroup parent to swap into. Without one, the method returns and
        // nothing changes.
        if (selected.Element.Parent is not SvgGroup parent)
        {
            return;
        }

        replacement = rounded
            ? SvgShapeFactory.BuildRoundedPolygon(selected.Shape, sides, cornerRadiusLocal)
            : new SvgPolygon { Points = SvgShapeFactory.BuildPolygonPoints(selected.Shape, sides) };
        // Appearance is copied before the swap so the new element keeps the id, paint, stroke and
        // transforms of the old one.
        CopyElementAppearance(selected.Element, replacement);
        ReplaceElementAndReselect(facade, parent, selected.Element, replacement);
        // The commit uses the fresh selection, because selected.Object wraps the element that was
        // just removed.
        CommitGeometryMutation(facade, _layerManager.SelectedObjects.ToList());
    }

    private void ReplaceElementAndReselect(
        SvgModuleFacade facade, SvgGroup parent, SvgElement original, SvgElement replacement)
    {
        // The swap runs first, then the operation is recorded. Layers are rebuilt because
        // workspace objects wrap elements, and the wrapper for the replacement is found by
        // reference equality.
        ReplaceElementOperation.Swap(parent, original, replacement);
        _layerManager.RecordHistory(new ReplaceElementOperation(parent, original, replacement));
        // The null-forgiving operator relies on callers having already checked
        // facade.Formatter.SvgDoc.
        facade.Formatter!.IsSaved = false;
        _layerManager.RebuildLayers();
        _layerManager.ReplaceSelection(
            _layerManager.AllObjectsRecursive.Where(o => o.Element == replacement).ToList());
    }

    private static void CopyElementAppearance(SvgVisualElement from, SvgVisualElement to)
    {
        to.ID = from.ID;
        to.Fill = from.Fill;
        to.Stroke = from.Stroke;
        to.FillOpacity = from.FillOpacity;
        to.StrokeOpacity = from.StrokeOpacity;
        to.StrokeWidth = from.StrokeWidth;
        to.StrokeDashArray = from.StrokeDashArray;
        to.StrokeDashOffset = from.StrokeDashOffset;
        to.StrokeLineCap = from.StrokeLineCap;
        to.StrokeLineJoin = from.StrokeLineJoin;
        to.StrokeMiterLimit = from.StrokeMiterLimit;
        to.FillRule = from.FillRule;
        to.Opacity = from.Opacity;
        // A source without transforms leaves the target with an empty collection rather than null.
        to.Transforms = from.Transforms ?? new SvgTransformCollection();
        foreach (var pair in from.CustomAttributes)
        {
            // TryAdd keeps any custom attribute the target already has with the same key.
            to.CustomAttributes.TryAdd(pair.Key, pair.Value);
        }
    }

    /// <summary>
    /// The rectangle is the canvas in local millimetres, shifted by the negative content offset. It
    /// is the placement area for image and SVG import.
    /// </summary>
    private Rect WorkAreaLocalMm => new(
        -ContentOffsetX, -ContentOffsetY, CanvasWidthMm, CanvasHeightMm);

    private async Task ImportImageAsync()
    {
        if (ImageFilePicker == null)
        {
            return;
        }

        // A missing picker, a cancelled pick or a blank path ends the import with no change.
        var path = await ImageFilePicker();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // 无文档时自动新建空白工作区
        if (_layerManager.SelectedSvg == null)
        {
            // SelectedSvg and the target layer are read again after this call, and the import
            // stops if either is still missing.
            BlankDocumentProvider?.Invoke();
        }

        var formatter = _layerManager.SelectedSvg?.Formatter;
        var target = _layerManager.TargetLayerForNewObjects;
        if (formatter?.SvgDoc == null || target == null)
        {
            return;
        }

        byte[] bytes;
        int pixelWidth;
        int pixelHeight;
        try
        {
            // The file bytes are what CreateImage receives. The bitmap is decoded only to learn
            // the pixel size, and any read or decode failure aborts silently.
            bytes = File.ReadAllBytes(path);
            // 读取像素尺寸
            var surface = new Bitmap(path);
            pixelWidth = surface.PixelSize.Width;
            pixelHeight = surface.PixelSize.Height;
        }
        catch
        {
            return;
        }

        var docToMm = SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(formatter.SvgDoc, formatter.SvgPath);
        // The target group's own and ancestor transforms are applied first, then
        // document-to-millimetre. This maps the group's local coordinates to millimetres.
        var ancestorMatrix = SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(target.GroupElement) * docToMm;

        var image = global::DorleLix.Modules.Shared.Features.Svg.SvgWorkspace.SvgImageFactory.CreateImage(
            bytes,
            global::DorleLix.Modules.Shared.Features.Svg.SvgWorkspace.SvgImageFactory.ResolveMimeType(path),
            pixelWidth,
            pixelHeight,
            ancestorMatrix,
            WorkAreaLocalMm);
        if (image == null)
        {
            return;
        }

        _layerManager.AddObject(image);
    }

    /// <summary>导入 SVG 文件：选取文件后预处理，再导入到目标图层。</summary>
    private async Task ImportSvgAsync()
    {
        if (SvgImportFilePicker == null)
        {
            return;
        }

        var path = await SvgImportFilePicker();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // The outer finally calls BusyReporter with null on every exit, including early returns
        // and exceptions.
        try
        {
            // A null result aborts the import. A returned path different from the picked one is a
            // generated source file.
            var prepared = await PrepareSvgSourceAsync(path, false);
            if (prepared == null)
            {
                return;
            }
            try
            {
                await ImportSvgFromPathAsync(prepared);
            }
            finally
            {
                // Only a generated file is passed to Discard, whether or not the import succeeded.
                // The user's own file is never discarded.
                if (!string.Equals(prepared, path, StringComparison.Ordinal))
                {
                    GeneratedSvgSourceFiles.Discard(prepared);
                }
            }
        }
        finally
        {
            BusyReporter?.Invoke(null);
        }
    }

    /// <summary>路径导入：无文档时自动新建空白文档；导入物体放入目标图层。</summary>
    public async Task<bool> ImportSvgFromPathAsync(string path)
    {
        // Returns false when there is still no document or target layer, or when no group was
        // built. Returns true once the group is added.
        if (_layerManager.SelectedSvg == null)
        {
            BlankDocumentProvider?.Invoke();
        }

        var formatter = _layerManager.SelectedSvg?.Formatter;
        var target = _layerManager.TargetLayerForNewObjects;
        if (formatter?.SvgDoc == null || target == null)
        {
            return false;
        }

        var docToMm = SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(formatter.SvgDoc, formatter.SvgPath);
        var ancestorMatrix = SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(target.GroupElement) * docToMm;

        var group = SvgImportBuilder.BuildImportGroup(path, ancestorMatrix, WorkAreaLocalMm,
            formatter.SvgDoc);
        if (group == null)
        {
            return false;
        }

        _layerManager.AddObject(group);
        return true;
    }

    /// <summary>整图描边生成预览位图——后台线程执行。</summary>
    private async Task<Bitmap?> GenerateImageTracePreviewAsync(ImageTraceOptions options)
    {
        // Needs exactly one selected object with an element that resolves to a single image.
        if (_layerManager.SelectedObjects is not [{ Element: { } element }]
            || ResolveTraceableImage(element) is not { } image)
        {
            return null;
        }

        // Tracing and encoding run on the thread pool. The SkiaSharp result is encoded as PNG at
        // quality 100 and converted to a bitmap, and the native Skia objects are disposed by the
        // using statements.
        return await Task.Run(() =>
        {
            using var traced = SvgImageTracer.TracePreview(image, options);
            if (traced == null)
            {
                return null;
            }
            using var snapshot = SkiaSharp.SKImage.FromBitmap(traced);
            using var encoded = snapshot.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            return DorleLix.Modules.Shared.Utils.Camera.ConvertBytesToBitmap(encoded.ToArray());
        });
    }

    /// <summary>确认整图描边：描边结果作为图片的兄弟元素加入父组，计入撤销栈；
    /// 矢量化在后台线程执行。</summary>
    private async Task<bool> ApplyImageTraceAsync(ImageTraceOptions options)
    {
        var facade = _layerManager.SelectedSvg;
        var formatter = facade?.Formatter;
        if (formatter?.SvgDoc == null)
        {
            // True means there was nothing to trace. False is returned only when Trace yields
            // null, so callers can tell a failed trace apart.
            return true;
        }

        if (_layerManager.SelectedObjects is not [{ Element: { } element }]
            || ResolveTraceableImage(element) is not { } image)
        {
            return true;
        }

        if (image.Parent is not SvgGroup parent)
        {
            return true;
        }

        // Only the vectorisation runs inside Task.Run. The document changes after the await are
        // outside it.
        var traced = await Task.Run(() => SvgImageTracer.Trace(image, options));
        if (traced == null)
        {
            return false;
        }

        // The traced result is appended as the parent's last child, after the image.
        parent.Children.Add(traced);
        _layerManager.RecordHistory(new AddElementOperation(parent, traced));
        formatter.IsSaved = false;
        _layerManager.RebuildLayers();
        _layerManager.ReplaceSelection(
            _layerManager.AllObjectsRecursive.Where(o => o.Element == traced).ToList());
        // 刷新主预览
        facade!.QueueBackgroundDocumentSync(_layerManager.NotifyPreviewRefreshed);
        return true;
    }

    /// <summary>描边目标解析：选中物体本身是图片返回它；选中群组时返回其唯一的图片后代。</summary>
    private static SvgImage? ResolveTraceableImage(SvgElement element)
    {
        // A directly selected image is returned. A group resolves only when its whole subtree
        // holds exactly one image, and zero or two or more images give null.
        if (element is SvgImage direct)
        {
            return direct;
        }

        if (element is not SvgGroup)
        {
            return null;
        }

        SvgImage? found = null;
        foreach (var image in EnumerateDescendantImages(element))
        {
            if (found != null)
            {
                return null; // 多张图片时不做选择
            }
            found = image;
        }
        return found;
    }

    private static IEnumerable<SvgImage> EnumerateDescendantImages(SvgElement element)
    {
        // Depth-first, pre-order recursion produced lazily, so ResolveTraceableImage stops walking
        // once it meets a second image.
        foreach (var child in element.Children)
        {
            if (child is SvgImage image)
            {
                yield return image;
            }

            foreach (var descendant in EnumerateDescendantImages(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>新建形状工具收尾约束：矩形/椭圆/多边形取等宽高，直线按 45° 步进。</summary>
    private static Point ConstrainShapeEnd(SvgCanvasTool tool, Point start, Point current)
    {
        // Example for a rectangle: start (0,0) and current (3,-5) give side 5 and end (5,-5). A
        // zero dx or dy has sign 0, so that axis stays on the start point.
        var dx = current.X - start.X;
        var dy = current.Y - start.Y;
        if (tool is SvgCanvasTool.Rectangle or SvgCanvasTool.Ellipse or SvgCanvasTool.Polygon)
        {
            // 外包框约束为正方形
            var side = Math.Max(Math.Abs(dx), Math.Abs(dy));
            return new Point(start.X + Math.Sign(dx) * side, start.Y + Math.Sign(dy) * side);
        }

        if (tool == SvgCanvasTool.Line)
        {
            var length = Math.Sqrt(dx * dx + dy * dy);
            if (length <= 0)
            {
                return current;
            }

            var step = Math.PI / 4;
            // The angle snaps to the nearest multiple of 45° and the length is kept. For dx 3 and
            // dy 1, about 18.4° rounds to 0°, and the end is roughly (3.16, 0).
            var angle = Math.Round(Math.Atan2(dy, dx) / step) * step;
            return new Point(start.X + length * Math.Cos(angle), start.Y + length * Math.Sin(angle));
        }

        return current;
    }

    /// <summary>开始移动拖拽：记录起点并开始预览。</summary>
    public void BeginMoveDrag(Point startCanvasMm)
    {
        if (!HasSelection)
        {
            return;
        }

        _dragKind = DragKind.Move;
        _dragStart = startCanvasMm;
        BeginPreview();
    }

    public void BeginHandleDrag(HandlePosition handle, Point startCanvasMm)
    {
        // Without selection bounds, the drag state is left untouched and no preview starts.
        if (SelectionBoundsCanvasMm is not { } bounds)
        {
            return;
        }

        _dragStart = startCanvasMm;
        if (HandleMode == SelectionHandleMode.Scale)
        {
            _dragKind = DragKind.Scale;
            // The anchor comes from the bounds and the handle, and the axes pair records which
            // axes the handle scales.
            _dragAnchor = SelectionHandleHitTester.GetAnchor(bounds, handle);
            var axes = SelectionHandleHitTester.GetScaleAxes(handle);
            _dragScaleX = axes.Item1;
            _dragScaleY = axes.Item2;
        }
        else
        {
            // Any mode other than Scale rotates about the centre of the selection bounds.
            _dragKind = DragKind.Rotate;
            _dragCenter = bounds.Center;
        }

        BeginPreview();
    }

    /// <summary>开始预览：只取可见且未锁定的选中物体；部件少时预览几何，部件多时用包围矩形代理。</summary>
    private void BeginPreview()
    {
        // Objects on hidden layers, hidden objects and effectively locked objects are left out of
        // the preview.
        var selected = _layerManager.SelectedObjects
            .Where(o => o.OwnerLayer.LayerParameters.IsVisible && o.IsVisible && !o.EffectiveIsLocked)
            .ToList();
        if (SelectionPartsExceedDetailThreshold(selected))
        {
            PreviewGeometries = null;
            var bounds = SelectionBoundsCanvasMm;
            // The proxy is the selection bounds shifted by the negative content offset into the
            // same local millimetre space as WorkAreaLocalMm.
            PreviewBoundsMm = bounds == null
                ? null
                : bounds.Value.Translate(new Vector(-ContentOffsetX, -ContentOffsetY));
        }
        else
        {
            PreviewBoundsMm = null;
            // An object whose provider returns null adds no geometry.
            PreviewGeometries = selected.SelectMany(o => _geometryProvider(o) ?? Array.Empty<Geometry>()).ToList();
        }

        IsTransforming = true;
        // The identity matrix shows the preview at its start position before any pointer movement.
        UpdatePreviewTransform(Matrix.Identity);
    }

    /// <summary>选中物体的部件数之和是否超过预览阈值。</summary>
    private bool SelectionPartsExceedDetailThreshold(IReadOnlyList<SvgWorkspaceObject> selected)
    {
        var total = 0;
        foreach (var obj in selected)
        {
            // Each object counts at least 1, so objects with null, empty and five-part geometry
            // add 1, 1 and 5. The method returns as soon as the running total passes the
            // threshold, and the remaining objects are not queried.
            total += Math.Max(_geometryProvider(obj)?.Count ?? 1, 1);
            if (total > PreviewDetailThreshold)
            {
                return true;
            }
        }

        return false;
    }

    public void UpdateDrag(Point currentCanvasMm, bool modifier)
    {
        // Every delta is measured from _dragStart rather than the previous update, so each call
        // replaces the whole preview transform. Modifier affects only scale and rotate. Any other
        // kind gives null and leaves the preview as it was.
        var delta = _dragKind switch
        {
            DragKind.Move => SelectionTransformMath.CreateMoveDelta(_dragStart, currentCanvasMm),
            DragKind.Scale => SelectionTransformMath.CreateScaleDelta(
                _dragAnchor, _dragStart, currentCanvasMm, _dragScaleX, _dragScaleY, modifier),
            DragKind.Rotate => SelectionTransformMath.CreateRotateDelta(_dragCenter, _dragStart, currentCanvasMm, modifier),
            _ => (Matrix?)null
        };

        if (delta is { } matrix)
        {
            UpdatePreviewTransform(matrix);
        }
    }
}
