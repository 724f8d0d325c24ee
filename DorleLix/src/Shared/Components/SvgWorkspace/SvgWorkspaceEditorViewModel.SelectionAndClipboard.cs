/*
 * Connects canvas input and dialogs to the layer manager: it imports one chosen PDF page as an
 * SVG, runs selection commands, pastes from the internal or external clipboard, does rubber-band
 * and click hit testing, drives the numeric transform fields and creates shapes and text. Canvas
 * millimetres are turned into content coordinates by subtracting ContentOffsetX/Y, and results are
 * added back the same way before display. New objects are built in the target layer's space
 * through a matrix made of the layer's own and ancestor transforms followed by the document-to-mm
 * matrix; when no SVG is selected, BlankDocumentProvider runs first to create one. The transform
 * fields share _syncingFields, _applyingFieldTransform and the _applied* values, so each edit
 * applies only the change since the last applied value, and writing the fields back from the
 * selection does not feed into a new transform.
 */
using Avalonia;
using Avalonia.Media;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Components.SvgLayerManager;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Svg.PdfImport;
using DorleLix.Modules.Shared.Features.Svg.SvgFormatter;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using Svg;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

public partial class SvgWorkspaceEditorViewModel
{
    // Devolve o caminho do SVG pronto, ou null quando o PDF não pode ser importado ou o usuário desiste da escolha da página.
    private async Task<string> PreparePdfSourceAsync(string path)
    {
        // Only PdfImportException is caught and shown in the dialog; any other exception reaches
        // the caller.
        try
        {
            // Um PDF com várias páginas pode ser muito denso, então só UMA é convertida por vez.
            PdfDocumentInfo info = await PdfImporter.InspectAsync(path);
            // A null info or a single-page PDF skips the page dialog and converts page 1.
            int page = 1;
            if (info != null && info.PageCount > 1)
            {
                int? chosen = await AskPdfPageAsync(info.PageCount);
                if (chosen == null)
                {
                    return null; // Ele decidiu não abrir nada.
                }

                page = chosen.Value;
            }

            // BusyReporter is optional; when it is null, no progress text is shown.
            BusyReporter?.Invoke("Convertendo PDF...");

            // When inspection returned null, pageCount is passed as null.
            PdfImportedFile outcome = await PdfImporter.ConvertToTempSvgAsync(
                path,
                page,
                pageCount: info?.PageCount,
                tempRoot: null,
                converter: PdfConverter);

            // Avisos da conversão vão para o mesmo diálogo da importação.
            if (outcome.Warnings.Count > 0)
            {
                PdfImportDialog.Message =
                    "O PDF foi importado, mas vale conferir:\n\n" +
                    string.Join("\n\n", outcome.Warnings);

                PdfImportDialog.Open();
            }

            // Open is not awaited, so the SVG path is returned whether or not warnings were shown.
            return outcome.SvgPath;
        }
        catch (PdfImportException ex)
        {
            PdfImportDialog.Message = "Não foi possível importar o arquivo PDF.\n\n" + ex.Message;
            PdfImportDialog.Open();
            return null;
        }
    }

    /// <summary>
    /// Shows one label per page, with the first preselected, and maps the chosen label back to a
    /// 1-based page number by its position. For example, with pageCount 3 and "Página 2" chosen,
    /// IndexOf gives 1 and the method returns 2. It returns null when the dialog is not confirmed
    /// with Ok, the selection is not a string or the label is not in the list.
    /// </summary>
    private async Task<int?> AskPdfPageAsync(int pageCount)
    {
        List<string> pages = Enumerable.Range(1, pageCount).Select(n => $"Página {n}").ToList();

        PdfPageDialog.Message =
            $"Este PDF tem {pageCount} páginas e só uma é aberta por vez. " +
            "Escolha a página que você quer abrir (as outras podem ser abertas depois).";

        PdfPageDialog.Options = pages;
        PdfPageDialog.SelectedOption = pages[0];

        if (await PdfPageDialog.OpenAsync() != PopupDialogResult.Ok
            || PdfPageDialog.SelectedOption is not string selected)
        {
            return null;
        }

        int selectedIndex = pages.IndexOf(selected);

        return selectedIndex < 0 ? null : selectedIndex + 1;
    }

    public ReactiveCommand<Unit, Unit> DistributeLayersCommand { get; }

    // Usado quando nenhum SVG está aberto: cria um documento em branco para receber os objetos novos.
    public Func<SvgModuleFacade> BlankDocumentProvider { get; set; }

    /// <summary>
    /// Drawing is allowed without an open SVG as long as a provider exists to create a blank
    /// document.
    /// </summary>
    public bool CanDrawShapes => _layerManager.IsSvgOpen || BlankDocumentProvider != null;

    public SvgLayerManagerViewModel LayerManager => _layerManager;

    public void SelectOnly(SvgWorkspaceObject obj) => _layerManager.SelectOnly(obj);

    public void ToggleSelection(SvgWorkspaceObject obj) => _layerManager.ToggleSelection(obj);

    public void ClearSelection() => _layerManager.ClearSelection();

    // Seleciona todos os objetos editáveis (visíveis e destravados) de todas as camadas.
    public void SelectAllObjects()
    {
        // Both the owning layer and the object must be visible, and EffectiveIsLocked must be
        // false.
        var all = _layerManager.AllObjects
            .Where(o => o.OwnerLayer.LayerParameters.IsVisible && o.IsVisible && !o.EffectiveIsLocked)
            .ToList();

        // With no eligible objects, the current selection is left as it is.
        if (all.Count > 0)
            _layerManager.ReplaceSelection(all);
    }

    // Alterna as alças entre escala e rotação.
    public void ToggleHandleMode() =>
        HandleMode = HandleMode == SelectionHandleMode.Scale
            ? SelectionHandleMode.Rotate
            : SelectionHandleMode.Scale;

    public bool IsSelected(SvgWorkspaceObject obj) => _layerManager.SelectedObjects.Contains(obj);

    public void DeleteSelection()
    {
        // Does nothing without a selection; otherwise it passes a snapshot of SelectedObjects
        // rather than the live collection.
        if (!HasSelection)
            return;
        _layerManager.DeleteObjects(_layerManager.SelectedObjects.ToList());
    }

    public void CopySelection()
    {
        if (!HasSelection)
            return;
        // Any pending text content edit is committed before the copy is taken.
        CommitTextContentEdit();

        _layerManager.CopySelection();
    }

    public void PasteClipboard(Point? targetCenterCanvasMm = null, Rect? visibleAreaCanvasMm = null)
    {
        // A paste during a drag is ignored.
        if (IsDragging)
            return;

        CommitTextContentEdit();

        // Negating the content offset turns canvas millimetres into content coordinates; with
        // offset (10, 5), a target center of (50, 40) becomes (40, 35), and the visible rectangle
        // is shifted the same way.
        var pasteboard = new Vector(-ContentOffsetX, -ContentOffsetY);
        _layerManager.PasteClipboard(
            targetCenterCanvasMm is { } c ? c + pasteboard : null,
            visibleAreaCanvasMm is { } v ? v.Translate(pasteboard) : null);
    }

    // O clipboard externo só é lido quando o interno está vazio ou é mais antigo que ele.
    public async Task PasteClipboardAsync(Point? targetCenterCanvasMm = null, Rect? visibleAreaCanvasMm = null)
    {
        if (IsDragging)
            return;

        CommitTextContentEdit();

        var workspace = SvgWorkspaceClipboard.Shared;
        // The sequence number is null when no provider is set.
        uint? clipboardSequence = _layerManager.ClipboardSequenceNumberProvider?.Invoke();

        // The external clipboard is tried when the shared internal clipboard is empty, or when
        // IsExternalNewerThan reports that the external content is newer than that sequence.
        bool tryExternal = !workspace.HasContent || workspace.IsExternalNewerThan(clipboardSequence);
        // A missing ExternalClipboardReader yields null, which leads straight to the internal
        // paste.
        ExternalClipboardContent external = tryExternal ? ExternalClipboardReader?.Invoke() : null;

        bool pastedExternal = false;
        if (external != null)
        {
            pastedExternal = await TryPasteExternalAsync(external);
        }

        // The internal clipboard is used when nothing external was read or no external format
        // could be pasted.
        if (!pastedExternal)
        {
            PasteClipboard(targetCenterCanvasMm, visibleAreaCanvasMm);
        }
    }

    // Os três formatos do clipboard externo, em ordem de prioridade: SVG, EMF e PNG.
    private async Task<bool> TryPasteExternalAsync(ExternalClipboardContent external)
    {
        // Creates a blank document when none is selected, so an external paste into an empty
        // workspace has a target.
        if (_layerManager.SelectedSvg == null)
            BlankDocumentProvider?.Invoke();

        SvgFormatter formatter = _layerManager.SelectedSvg?.Formatter;
        SvgWorkspaceLayer target = _layerManager.TargetLayerForNewObjects;
        // Returning false here makes the caller fall back to the internal clipboard.
        if (formatter?.SvgDoc == null || target == null)
            return false;

        Matrix assetToMm = SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(formatter.SvgDoc, formatter.SvgPath);
        // Matrices multiply left to right in the order they are applied, so the layer's own and
        // ancestor transforms come first, then the document-to-mm mapping, which places the
        // imported content in the target layer's coordinates.
        Matrix parentToMm = SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(target.GroupElement) * assetToMm;

        // When building the group returns null, control falls through to the EMF format and then
        // to PNG.
        if (external.SvgBytes is { Length: > 0 } svgBytes)
        {
            // The bytes are written to a file because BuildImportGroup reads from a path.
            string svgPath = WriteClipboardTempSvg(svgBytes);
            try
            {
                SvgGroup group = SvgImportBuilder.BuildImportGroup(
                    svgPath, parentToMm, WorkAreaLocalMm, formatter.SvgDoc);

                if (group != null)
                {
                    _layerManager.AddObject(group);
                    return true;
                }
            }
            finally
            {
                // Apaga o SVG temporário.
                EmfClipboardImporter.CleanupTempSvg(svgPath);
            }
        }

        if (external.EmfBytes is { Length: > 0 } emfBytes)
        {
            // The converter delegate is awaited; a null path skips the EMF format.
            string svgPath = await EmfToSvgConverter(emfBytes);
            if (svgPath != null)
            {
                try
                {
                    SvgGroup group = SvgImportBuilder.BuildImportGroup(
                        svgPath, parentToMm, WorkAreaLocalMm, formatter.SvgDoc);

                    if (group != null)
                    {
                        _layerManager.AddObject(group);
                        return true;
                    }
                }
                finally
                {
                    // Runs whether the group was added, was null or building threw.
                    EmfClipboardImporter.CleanupTempSvg(svgPath);
                }
            }
        }

        // A PNG is used only when it has bytes and a positive width and height.
        if (external.PngBytes is { Length: > 0 } pngBytes
            && external.PngWidth > 0
            && external.PngHeight > 0)
        {
            SvgImage image = SvgImageFactory.CreateImage(
                pngBytes, "image/png", external.PngWidth, external.PngHeight,
                parentToMm, WorkAreaLocalMm);

            if (image != null)
            {
                _layerManager.AddObject(image);
                return true;
            }
        }

        // No format produced an object.
        return false;
    }

    // Grava o SVG do clipboard numa pasta temporária própria, apagada depois por CleanupTempSvg.
    private static string WriteClipboardTempSvg(byte[] svgBytes)
    {
        // A new GUID-named folder ("N" gives 32 hex digits without hyphens) for each call keeps
        // separate pastes from sharing a file, even though the file name is always clipboard.svg.
        string folder = Path.Combine(
            Path.GetTempPath(),
            "DorleLix_ClipboardImport_" + Guid.NewGuid().ToString("N"));

        Directory.CreateDirectory(folder);

        string path = Path.Combine(folder, "clipboard.svg");
        File.WriteAllBytes(path, svgBytes);

        return path;
    }

    public void GroupSelection()
    {
        // Does nothing unless CanGroupSelection allows it, and commits any pending text edit
        // before grouping.
        if (!CanGroupSelection)
            return;
        CommitTextContentEdit();
        _layerManager.GroupSelection();
    }

    public void UngroupSelection()
    {
        // Guarded and prepared in the same way as GroupSelection.
        if (!CanUngroupSelection)
            return;
        CommitTextContentEdit();
        _layerManager.UngroupSelection();
    }

    // Recalcula a caixa da seleção: união dos limites dos objetos selecionados, em coordenadas do canvas.
    public void RecomputeSelectionBounds()
    {
        Rect? union = null;
        foreach (SvgWorkspaceObject obj in _layerManager.SelectedObjects)
        {
            // Objetos escondidos não entram na caixa.
            if (!obj.OwnerLayer.LayerParameters.IsVisible || !obj.IsVisible)
                continue;

            // Objects for which _boundsProvider returns no bounds are left out of the box.
            Rect? bounds = _boundsProvider(obj);
            if (bounds is not Rect b)
                continue;

            // For example, (0, 0, 10, 10) and (20, 5, 5, 5) give the union (0, 0, 25, 10).
            union = union is Rect u ? u.Union(b) : b;
        }

        // Adding the content offset moves the box back to canvas coordinates; it is null when no
        // visible selected object has bounds.
        SelectionBoundsCanvasMm = union is Rect r
            ? r.Translate(new Vector(ContentOffsetX, ContentOffsetY))
            : null;
    }

    // Cor da camada quando todos os objetos selecionados pertencem à mesma camada.
    private void RecomputeSelectionLayerBrush()
    {
        var owners = _layerManager.SelectedObjects
            .Select(o => o.OwnerLayer)
            .Distinct()
            .ToList();

        // An empty selection or one spread over several layers gives no brush.
        SelectionLayerBrush = owners.Count == 1 ? owners[0].SwatchBrush : null;
    }

    public void UpdateRubberBand(Point start, Point current)
    {
        // Orders the corners so that dragging up or left still gives a positive size; start (30,
        // 20) and current (10, 40) give a rectangle at (10, 20) of size 20 × 20.
        RubberBandRectMm = new Rect(
            new Point(Math.Min(start.X, current.X), Math.Min(start.Y, current.Y)),
            new Point(Math.Max(start.X, current.X), Math.Max(start.Y, current.Y)));
    }

    // Seleciona os objetos visíveis contidos no retângulo, substituindo a seleção ou somando a ela.
    public void CommitRubberBand(bool additive)
    {
        if (RubberBandRectMm is not Rect rubber)
            return;
        // The band is cleared before selecting, so it disappears even when nothing matches.
        RubberBandRectMm = null;

        // An object counts only when its whole offset bounds lie inside the band, not when they
        // merely overlap it.
        var contained = _layerManager.AllObjects
            .Where(o => o.OwnerLayer.LayerParameters.IsVisible && o.IsVisible)
            .Where(o => _boundsProvider(o) is Rect b
                && rubber.Contains(b.Translate(new Vector(ContentOffsetX, ContentOffsetY))))
            .ToList();

        // An additive band that matches nothing leaves the selection unchanged, while a
        // non-additive one clears it.
        if (additive)
            _layerManager.AddToSelection(contained);
        else if (contained.Count > 0)
            _layerManager.ReplaceSelection(contained);
        else
            _layerManager.ClearSelection();
    }

    public void CancelRubberBand() => RubberBandRectMm = null;

    // Teste de acerto do clique: percorre os objetos do topo para o fundo e devolve o primeiro visível
    // cujo preenchimento ou contorno contém o ponto.
    public SvgWorkspaceObject HitTestObjectAt(Point canvasMm, double hitStrokeThicknessMm)
    {
        // Converts the canvas point into content coordinates, where the overlay geometries live.
        var point = new Point(canvasMm.X - ContentOffsetX, canvasMm.Y - ContentOffsetY);

        // The pen is created on the first call and reused; only its thickness changes per call,
        // and HitTestGeometry uses it for stroke tests.
        _hitTestPen ??= new Pen(Brushes.Black, 1) { LineCap = PenLineCap.Flat, LineJoin = PenLineJoin.Miter, MiterLimit = 10 };
        _hitTestPen.Thickness = hitStrokeThicknessMm;

        for (int i = _layerManager.AllObjects.Count - 1; i >= 0; i--)
        {
            SvgWorkspaceObject obj = _layerManager.AllObjects[i];
            if (!obj.OwnerLayer.LayerParameters.IsVisible || !obj.IsVisible)
                continue;

            // A cheap check against the object's bounds, inflated by the hit thickness, runs
            // before the costlier geometry tests.
            if (obj.OverlayBounds is not Rect bounds || !bounds.Inflate(hitStrokeThicknessMm).Contains(point))
                continue;

            if (HitTestGeometries(obj.OverlayHitGeometries, point, hitStrokeThicknessMm))
                return obj;
        }

        return null;
    }

    private bool HitTestGeometries(IReadOnlyList<Geometry> geometries, Point point, double hitStrokeThicknessMm)
    {
        foreach (Geometry geometry in geometries)
        {
            if (HitTestGeometry(geometry, point, hitStrokeThicknessMm))
                return true;
        }

        return false;
    }

    private bool HitTestGeometry(Geometry geometry, Point point, double hitStrokeThicknessMm)
    {
        if (geometry == null)
            return false;

        Rect bounds = geometry.Bounds;
        // Inflating by the hit thickness keeps points just outside thin shapes or lines in play
        // for the stroke test.
        bounds = bounds.Inflate(hitStrokeThicknessMm);
        if (!bounds.Contains(point))
            return false;

        // The stroke test with the shared pen lets lines and open paths, which have no fill area,
        // be hit within the given thickness.
        return geometry.FillContains(point) || geometry.StrokeContains(_hitTestPen, point);
    }

    // Campos da caixa: lidos da seleção. Escala, rotação e inclinação voltam a 100%/0°/0°,
    // exceto quando a mudança veio dos próprios campos.
    private void SyncFieldsFromSelection(Rect? bounds)
    {
        // The ApplyField* methods return early while this flag is set, so writing the fields here
        // does not transform the selection again.
        _syncingFields = true;
        try
        {
            // Null bounds leave the position and size fields unchanged; values are rounded to two
            // decimals.
            if (bounds is Rect b)
            {
                FieldXMm = Math.Round(b.X, 2);
                FieldYMm = Math.Round(b.Y, 2);
                FieldWidthMm = Math.Round(b.Width, 2);
                FieldHeightMm = Math.Round(b.Height, 2);
            }
            // Skipped while ApplyFieldDelta is running, so a value typed into scale, rotation or
            // skew is not reset by the resulting bounds change.
            if (!_applyingFieldTransform)
            {
                FieldScalePercent = 100;
                FieldRotationDeg = 0;
                FieldSkewDeg = 0;
                _appliedScalePercent = 100;
                _appliedRotationDeg = 0;
                _appliedSkewDeg = 0;
            }
        }
        finally
        {
            _syncingFields = false;
        }
    }

    private void ApplyFieldPosition(double? x = null, double? y = null)
    {
        if (_syncingFields || SelectionBoundsCanvasMm is not Rect b)
            return;
        // A null argument keeps that axis; with b.X = 10 and x = 12, dx is 2 and dy is 0.
        double dx = (x ?? b.X) - b.X;
        double dy = (y ?? b.Y) - b.Y;
        // MinFieldSizeMm also serves as the threshold below which a move is ignored.
        if (Math.Abs(dx) < MinFieldSizeMm && Math.Abs(dy) < MinFieldSizeMm)
            return;
        ApplyFieldDelta(Matrix.CreateTranslation(dx, dy));
    }

    private void ApplyFieldSize(double? width = null, double? height = null)
    {
        if (_syncingFields || SelectionBoundsCanvasMm is not Rect b)
            return;
        // The factor is the new size over the current size; a width changed from 40 to 50 gives sx
        // 1.25. An axis that was not given, or whose current size is at most MinFieldSizeMm, keeps
        // factor 1.
        double sx = width is double w && b.Width > MinFieldSizeMm ? w / b.Width : 1;
        double sy = height is double h && b.Height > MinFieldSizeMm ? h / b.Height : 1;
        // With proportions kept, the edited axis's factor is copied to the other one, with width
        // taking precedence.
        if (KeepProportions)
        {
            if (width != null)
                sy = sx;
            else
                sx = sy;
        }
        // Non-positive factors and changes of less than 1e-4 on both axes are ignored.
        if (sx <= 0 || sy <= 0 || (Math.Abs(sx - 1) < 1e-4 && Math.Abs(sy - 1) < 1e-4))
            return;
        // Em torno do canto superior esquerdo.
        ApplyFieldDelta(AroundPoint(b.TopLeft, Matrix.CreateScale(sx, sy)));
    }

    private void ApplyFieldScalePercent(double percent)
    {
        if (_syncingFields || SelectionBoundsCanvasMm is not Rect b)
            return;
        if (percent <= 0)
            return;
        // The factor is relative to the last applied percent; going from 100 to 150 scales by 1.5,
        // and then from 150 to 75 scales by 0.5.
        double factor = percent / _appliedScalePercent;
        // The applied value is stored even when the factor is too close to 1 to apply.
        _appliedScalePercent = percent;
        if (Math.Abs(factor - 1) > 1e-4)
            ApplyFieldDelta(AroundPoint(b.Center, Matrix.CreateScale(factor, factor)));
    }

    // Aplica só a diferença para a rotação já aplicada.
    private void ApplyFieldRotation(double degrees)
    {
        if (_syncingFields || SelectionBoundsCanvasMm is not Rect b)
            return;
        // For example, going from 30° to 45° rotates the selection by 15° around its center.
        double delta = degrees - _appliedRotationDeg;
        _appliedRotationDeg = degrees;
        if (Math.Abs(delta) > 1e-4)
            ApplyFieldDelta(AroundPoint(b.Center, Matrix.CreateRotation(Matrix.ToRadians(delta))));
    }

    // Como a rotação, mas com a diferença das tangentes da inclinação.
    private void ApplyFieldSkew(double degrees)
    {
        if (_syncingFields || SelectionBoundsCanvasMm is not Rect b)
            return;
        // Horizontal shears add their tangents, so the tangent difference gives the total shear;
        // going from 0° to 45° gives a delta of tan 45° = 1.
        double delta = Math.Tan(Matrix.ToRadians(degrees)) - Math.Tan(Matrix.ToRadians(_appliedSkewDeg));
        _appliedSkewDeg = degrees;
        if (Math.Abs(delta) > 1e-4)
            ApplyFieldDelta(AroundPoint(b.Center, new Matrix(1, 0, delta, 1, 0, 0)));
    }

    // Marca a aplicação para que a sincronização dos campos não zere escala, rotação e inclinação.
    private void ApplyFieldDelta(Matrix deltaCanvas)
    {
        // The finally block clears the flag even if applying the delta throws.
        _applyingFieldTransform = true;
        try
        {
            ApplyDeltaToSelection(deltaCanvas);
        }
        finally
        {
            _applyingFieldTransform = false;
        }
    }

    // Aplica a transformação em torno do ponto.
    private static Matrix AroundPoint(Point point, Matrix transform) =>
        Matrix.CreateTranslation(-point.X, -point.Y) * transform * Matrix.CreateTranslation(point.X, point.Y);

    /// <summary>
    /// Start and current are set to the same point, so the preview begins with zero size.
    /// </summary>
    public void BeginShapeDrag(Point startCanvasMm)
    {
        ShapeStartMm = startCanvasMm;
        ShapeCurrentMm = startCanvasMm;
    }

    public void UpdateShapeDrag(Point currentCanvasMm, bool constrain)
    {
        // An update without a preceding BeginShapeDrag is ignored.
        if (ShapeStartMm is not Point start)
            return;

        // With constrain set, ConstrainShapeEnd adjusts the end point for the active tool.
        ShapeCurrentMm = constrain ? ConstrainShapeEnd(ActiveTool, start, currentCanvasMm) : currentCanvasMm;
    }

    public void CommitShapeDrag()
    {
        // Tool and points are read before CancelShapeDrag clears them.
        var tool = ActiveTool;
        var start = ShapeStartMm;
        var end = ShapeCurrentMm;
        CancelShapeDrag();

        // Nothing is created when no drag was in progress.
        if (start is not Point a || end is not Point b)
            return;

        // As with external pastes, a blank document is created when none is selected, and without
        // a document or target layer nothing is drawn.
        if (_layerManager.SelectedSvg == null)
            BlankDocumentProvider?.Invoke();

        SvgFormatter formatter = _layerManager.SelectedSvg?.Formatter;
        SvgWorkspaceLayer target = _layerManager.TargetLayerForNewObjects;
        if (formatter?.SvgDoc == null || target == null)
            return;

        Vector origin = new(ContentOffsetX, ContentOffsetY);
        Matrix assetToMm = SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(formatter.SvgDoc, formatter.SvgPath);
        Matrix parentToMm = SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(target.GroupElement) * assetToMm;

        // Subtracting origin turns both canvas points into content coordinates; a tool with no
        // matching case yields null, and nothing is added.
        SvgVisualElement shape = tool switch
        {
            SvgCanvasTool.Rectangle => SvgShapeFactory.CreateRectangle(a - origin, b - origin, parentToMm, ShapeCornerRadiusMm),
            SvgCanvasTool.Ellipse => SvgShapeFactory.CreateEllipse(a - origin, b - origin, parentToMm),
            SvgCanvasTool.Line => SvgShapeFactory.CreateLine(a - origin, b - origin, parentToMm),
            SvgCanvasTool.Polygon => SvgShapeFactory.CreatePolygon(a - origin, b - origin, parentToMm, PolygonSides, ShapeCornerRadiusMm),
            _ => null
        };

        if (shape != null)
            _layerManager.AddObject(shape);
    }

    public void CancelShapeDrag()
    {
        // Clearing both points ends the preview; UpdateShapeDrag ignores input until the next
        // BeginShapeDrag.
        ShapeStartMm = null;
        ShapeCurrentMm = null;
    }

    /// <summary>
    /// Uses the same document and layer setup as CommitShapeDrag and places a text element at the
    /// clicked point, converted to content coordinates.
    /// </summary>
    public void CommitTextClick(Point anchorCanvasMm)
    {
        if (_layerManager.SelectedSvg == null)
            BlankDocumentProvider?.Invoke();

        SvgFormatter formatter = _layerManager.SelectedSvg?.Formatter;
        SvgWorkspaceLayer target = _layerManager.TargetLayerForNewObjects;
        if (formatter?.SvgDoc == null || target == null)
            return;

        Vector origin = new(ContentOffsetX, ContentOffsetY);
        Matrix assetToMm = SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(formatter.SvgDoc, formatter.SvgPath);
        Matrix parentToMm = SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(target.GroupElement) * assetToMm;
        SvgText text = SvgShapeFactory.CreateText(anchorCanvasMm - origin, parentToMm);
        if (text != null)
            _layerManager.AddObject(text);
    }
}
