using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Svg;
using DorleLix.Modules.Shared.Components.SvgLayerManager;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Svg.SvgFormatter;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.ViewModels;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

/// <summary>
/// Workspace interaction on top of <see cref="SvgLayerManagerViewModel"/>. It does not own any models: selection
/// and locking live on the layer manager.
///
/// Drags are staged as a <see cref="PreviewTransform"/> overlay so rapid mouse-move steps never trigger a full SVG
/// document re-render. The real document mutation happens once on drop via
/// <see cref="ApplyDeltaToSelection"/>, or not at all on cancel (e.g. Escape).
/// </summary>
#pragma warning disable CS1591
public partial class SvgWorkspaceEditorViewModel
{
	private void UpdatePreviewTransform(Matrix deltaCanvas)
	{
		PreviewDeltaCanvas = deltaCanvas;
		// Avalonia matrices apply left to right, so the preview first shifts content into the
		// visual area by the content offset and then applies the canvas-space drag delta.
		PreviewTransform = Matrix.CreateTranslation(ContentOffsetX, ContentOffsetY) * deltaCanvas;
	}

	/// <summary>Abandon an in-progress drag without mutating the stored document (e.g. Escape key).</summary>
	public void CancelDrag()
	{
		_dragKind = DragKind.None;
		IsTransforming = false;
		PreviewDeltaCanvas = null;
		PreviewTransform = null;
		PreviewGeometries = null;
		PreviewBoundsMm = null;
	}

	/// <summary>
	/// Finish the drag and bake the pending preview delta into the selected objects' SVG transforms — one
	/// document re-render at the end instead of one per mouse-move step.
	/// </summary>
	public void CommitDrag()
	{
		// Read before CancelDrag, which clears PreviewDeltaCanvas; the overlay is dropped before
		// the document mutation and re-render.
		var delta = PreviewDeltaCanvas;
		CancelDrag();

		if (delta.HasValue)
			ApplyDeltaToSelection(delta.Value);
	}

	/// <summary>
	/// Move the selection by an offset in MM (arrow-key nudging) as one undoable transform.
	/// No-op while dragging or editing.
	/// </summary>
	public void NudgeSelection(double dxMm, double dyMm)
	{
		// Blocked while dragging so a nudge cannot interleave with a pending preview delta.
		if (!HasSelection || IsDragging || IsEditingTextContent)
			return;

		ApplyFieldDelta(Matrix.CreateTranslation(dxMm, dyMm));
	}

	private void ApplyDeltaToSelection(Matrix deltaCanvas)
	{
		// Locked objects may stay selected but are never transformed.
		var objects = _layerManager.SelectedObjects.Where(o => !o.EffectiveIsLocked).ToList();
		var facade = _layerManager.SelectedSvg;
		var formatter = facade?.Formatter;
		if (objects.Count == 0 || formatter?.SvgDoc == null)
			return;

		// deltaCanvas is relative to the visual area's corner — conjugate it by the content offset first.
		var deltaContentMm = Matrix.CreateTranslation(ContentOffsetX, ContentOffsetY) * deltaCanvas
		                     * Matrix.CreateTranslation(-ContentOffsetX, -ContentOffsetY);
		// With offset (10, 5), a canvas translation of (3, 0) stays (3, 0) after conjugation,
		// while a rotation about the canvas origin becomes one about content point (-10, -5). An
		// identity result records no undo entry and skips the re-render.
		if (SvgTransformCollectionFactory.IsIdentity(deltaContentMm))
			return;

		var docMatrix = SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(formatter.SvgDoc, formatter.SvgPath);
		// Read before Apply so each history entry pairs an element with its transforms from before
		// the drop.
		var oldTransforms = objects.Select(o => o.Element.Transforms).ToList();

		var transformOp = new SvgTransformOperation(objects.Select(o => o.Element).ToList(), deltaContentMm);
		// A failed apply records no history and refreshes nothing.
		if (!transformOp.Apply(docMatrix)) return;
		_layerManager.RecordHistory(new TransformElementsOperation(
			objects.Select((o, i) => new TransformElementsOperation.Entry(o.Element, oldTransforms[i], o.Element.Transforms)).ToList()));
		CommitGeometryMutation(facade!, objects);
	}

	/// <summary>
	/// Refresh the objects' overlay caches, then sync the document in the background; the preview refresh is
	/// deferred to that continuation.
	/// </summary>
	private void CommitGeometryMutation(SvgModuleFacade facade, IReadOnlyList<SvgWorkspaceObject> touched)
	{
		foreach (var obj in touched)
			obj.InvalidateOverlayGeometry();

		// The preview refresh notification runs only after the background sync completes.
		facade.QueueBackgroundDocumentSync(_layerManager.NotifyPreviewRefreshed);
		RecomputeSelectionBounds();
		SyncTextFieldsFromSelection();

		if (NodeEdit != null)
			BumpNodeEditVersion();
	}

	// -- Field sync (selection → side panel) --------------------------------

	private void SyncTextFieldsFromSelection()
	{
		var textElement = _layerManager.SelectedObjects
		                      .Select(o => o.Element)
		                      .OfType<SvgText>()
		                      .FirstOrDefault();

		if (textElement == null)
			return;

		// Font size (and family/weight/style) live on the wrapped leaf run, not the <text> container.
		var run = SvgElementGeometryBuilder.EnumerateTextRuns(textElement).FirstOrDefault().Run ?? (SvgTextBase)textElement;

		// The guard keeps the FieldTextContent assignment below from being fed back through
		// PreviewTextContentEdit as a keystroke.
		_syncingFields = true;
		try
		{
			// An unset or zero size reads as 16 user units.
			var sizeUser = run.FontSize.Value > 0f ? run.FontSize.Value : 16f;
			FieldFontSizeMm = Math.Round(sizeUser * ComputeMmPerUserUnit(textElement), 2);
			FieldFontBold = IsBoldWeight(run.FontWeight);
			FieldFontItalic = run.FontStyle == SvgFontStyle.Italic || run.FontStyle == SvgFontStyle.Oblique;
			TextEditFontWeight = SvgFontResolver.ToFontWeight(run.FontWeight);
			TextEditFontStyle = FieldFontItalic ? Avalonia.Media.FontStyle.Italic : Avalonia.Media.FontStyle.Normal;
			FieldFontFamily = SvgFontResolver.DisplayFamily(run.FontFamily);
			TextEditFontFamily = SvgFontResolver.EffectiveFamily(run.FontFamily);

			// Multi-selection or non-editable text clears the content field.
			FieldTextContent = TryGetEditableTextRun(out _, out var editableContent) ? editableContent : string.Empty;
		}
		finally
		{
			_syncingFields = false;
		}
	}

	private static bool IsBoldWeight(SvgFontWeight weight) =>
		weight is SvgFontWeight.Bold or SvgFontWeight.Bolder
			or SvgFontWeight.W600 or SvgFontWeight.W700
			or SvgFontWeight.W800 or SvgFontWeight.W900;

	private double ComputeMmPerUserUnit(SvgElement element)
	{
		var formatter = _layerManager.SelectedSvg?.Formatter;
		if (formatter?.SvgDoc == null) return 1;

		var docMatrix = SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(formatter.SvgDoc, formatter.SvgPath);
		var m = SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(element) * docMatrix;
		// Local y unit (0,1) at magnitude sqrt(m21² + m22²) — independent of the text's own rotation/flip.
		var scale = Math.Sqrt(m.M21 * m.M21 + m.M22 * m.M22);
		// A collapsed matrix falls back to 1 so the division in ApplyFieldFontSize never divides
		// by zero.
		return scale > 1e-6 ? scale : 1;
	}

	// Font fields write straight onto the selected text's runs.
	private void ApplyFieldFontSize(double mm)
	{
		if (mm <= 0) return;
		ApplyTextStyle(text =>
		{
			// This is the inverse of the conversion in SyncTextFieldsFromSelection: 3 mm at 0.25
			// mm per unit gives 12 user units.
			var sizeUser = (float)(mm / ComputeMmPerUserUnit(text));
			foreach (var run in EnumerateSelfAndTextDescendants(text))
				run.FontSize = new SvgUnit(SvgUnitType.User, sizeUser);
		});
	}

	private void ApplyFieldFontBold(bool bold) =>
		ApplyTextStyle(text =>
		{
			foreach (var run in EnumerateSelfAndTextDescendants(text))
				run.FontWeight = bold ? SvgFontWeight.Bold : SvgFontWeight.Normal;
		});

	private void ApplyFieldFontItalic(bool italic) =>
		ApplyTextStyle(text =>
		{
			foreach (var run in EnumerateSelfAndTextDescendants(text))
				run.FontStyle = italic ? SvgFontStyle.Italic : SvgFontStyle.Normal;
		});

	private void ApplyFieldFontFamily(string family) =>
		ApplyTextStyle(text =>
		{
			// Blank family names leave the runs unchanged.
			if (string.IsNullOrWhiteSpace(family)) return;
			foreach (var run in EnumerateSelfAndTextDescendants(text))
				run.FontFamily = family;
		});

	// -- Inline text content editing ----------------------------------------

	/// <summary>
	/// Enter inline editing for the text element the given workspace object wraps (no-op otherwise): a single run or a block of
	/// several <c>&lt;tspan&gt;</c> lines. <paramref name="startEmpty"/> starts from a just-created empty text element (the resulting
	/// object is discarded by <see cref="CommitTextContentEdit"/> if it is left with no content).
	/// </summary>
	public bool BeginTextContentEdit(SvgWorkspaceObject obj, bool startEmpty = false)
	{
		if (obj.Element is not SvgText container)
			return false;

		// Any running session is committed first so its state isn't overwritten by the new one.
		CommitTextContentEdit();

		_layerManager.SelectOnly(obj);
		IsTextContentEditable = TryGetEditableTextRun(out var lines, out var content);
		var facade = _layerManager.SelectedSvg;
		if (!IsTextContentEditable || lines is not { Count: > 0 } || facade?.Formatter?.SvgDoc == null)
			return false;

		var primary = lines[0];

		// Show the model's text directly (no second buffer); the snapshot kept below is what Cancel restores.
		if (startEmpty)
		{
			primary.Text = string.Empty;
			content = string.Empty;
		}
		else
		{
			// For a multi-line block the whole joined content, newlines included, goes into the
			// first line while editing. The other lines keep their text until
			// CommitTextContentEdit reconciles them.
			primary.Text = content;
		}

		_editingRemoveIfEmpty = startEmpty;
		_editingTextRun = primary;
		_editingLineRuns = lines;
		_editingTextObject = obj;
		_editingTextFacade = facade;
		_editingOriginalContent = content;
		// This snapshot is restored when the edit is cancelled or commits unchanged content.
		_editingFormatterWasSaved = facade.Formatter.IsSaved;
		TextEditForeground = ResolveEditForeground(primary);

		HideEditingGlyphs(container);
		UpdateTextEditBounds(obj);

		_syncingFields = true;
		try
		{
			FieldTextContent = content;
		}
		finally
		{
			_syncingFields = false;
		}

		// Set only after FieldTextContent is assigned, so that assignment is not treated as
		// typing. From here on nudging is blocked.
		IsEditingTextContent = true;
		RefreshEditingPreview();
		return true;
	}

	/// <summary>Caret index in the edited run for a press point (canvasMm); 0 when not editing or when it cannot be resolved.</summary>
	public int CaretIndexForCanvasPoint(Avalonia.Point canvasMm)
	{
		var formatter = _editingTextFacade?.Formatter;
		if (_editingTextRun == null || formatter?.SvgDoc == null)
			return 0;

		try
		{
			var docMatrix = SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(formatter.SvgDoc, formatter.SvgPath);
			return SvgElementGeometryBuilder.CaretIndexAt(_editingTextRun, _editingTextRun.Text ?? string.Empty,
				docMatrix, canvasMm, ContentOffsetX, ContentOffsetY);
		}
		catch
		{
			return 0;
		}
	}

	/// <summary>
	/// End editing and record (or, when removing an empty just-created object, discard) the text-content change based on whether
	/// the content actually differs from what it was started with.
	/// </summary>
	public void CommitTextContentEdit()
	{
		if (!IsEditingTextContent || _editingTextRun == null || _editingLineRuns is not { Count: > 0 } ||
		    _editingTextFacade?.Formatter == null || _editingTextObject?.Element is not SvgText container)
			return;

		// Paints are restored before reconciling and recording, so history and the re-render see
		// the original fills and strokes.
		RestoreEditingGlyphs();

		var newLines = SplitContentLines(FieldTextContent);
		var newRuns = SvgElementGeometryBuilder.ReconcileTextLines(container, _editingLineRuns, newLines);
		var newContent = string.Join("\n", newLines);

		// An empty just-created object is removed without a history entry.
		if (_editingRemoveIfEmpty && string.IsNullOrEmpty(newContent))
		{
			DiscardEditingObject();
			return;
		}

		if (newContent != _editingOriginalContent)
		{
			// A TextContentOperation is used only when the same single run is still the only line.
			// Any change in run count or identity is recorded as a full before/after lines
			// snapshot.
			if (_editingLineRuns.Count == 1 && newRuns.Count == 1 && ReferenceEquals(newRuns[0], _editingLineRuns[0]))
			{
				// Single run edited in place: a plain text-content undo step.
				_layerManager.RecordHistory(new TextContentOperation(newRuns[0], _editingOriginalContent, newContent));
			}
			else
			{
				_layerManager.RecordHistory(new TextLinesOperation(
					container,
					CaptureLinesState(container, _editingLineRuns, _editingOriginalContent),
					CaptureLinesState(container, newRuns, newContent)));
			}

			_editingTextFacade.Formatter.IsSaved = false; // document mutated → prompt to save on exit / selection change
		}
		else
		{
			_editingTextFacade.Formatter.IsSaved = _editingFormatterWasSaved; // edit round-tripped to the same content — don't dirty the document
		}

		RefreshEditingPreview();
		ClearTextContentEditSession();
	}

	private static TextLinesOperation.State CaptureLinesState(SvgText container, IReadOnlyList<SvgTextBase> lines, string joinedContent) =>
		lines.Count == 1 && ReferenceEquals(lines[0], container)
			? new TextLinesOperation.State(joinedContent, Array.Empty<SvgElement>())
			: new TextLinesOperation.State(null, lines.Cast<SvgElement>().ToList());

	private static IReadOnlyList<string> SplitContentLines(string content) =>
		(content ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

	/// <summary>Revert to the content the edit started with and leave edit mode.</summary>
	public void CancelTextContentEdit()
	{
		if (!IsEditingTextContent || _editingTextRun == null)
			return;

		// Only the first line was overwritten live while typing, so restore exactly that one line.
		var primary = _editingTextRun;
		// Only the first line was overwritten, so only its original text is put back.
		var originalLines = SplitContentLines(_editingOriginalContent);
		primary.Text = originalLines is { Count: > 0 } ? originalLines[0] : string.Empty;
		RestoreEditingGlyphs();

		if (_editingRemoveIfEmpty && string.IsNullOrEmpty(_editingTextRun.Text))
		{
			DiscardEditingObject();
			SyncTextFieldsFromSelection();
		}
		else
		{
			if (_editingTextFacade?.Formatter != null)
				_editingTextFacade.Formatter.IsSaved = _editingFormatterWasSaved;
			RefreshEditingPreview();
			ClearTextContentEditSession();
			SyncTextFieldsFromSelection();
		}
	}

	/// <summary>Remove the object wrapping an element that was just created but never given content via <see cref="CommitTextContentEdit"/>.</summary>
	/// <remarks>
	/// Doesn't record an undoable operation: an empty placeholder was never a committed state in history to undo back to.
	/// </remarks>
	private void DiscardEditingObject()
	{
		// Captured first because ClearTextContentEditSession nulls it.
		var obj = _editingTextObject;

		ClearTextContentEditSession();

		if (obj != null)
			_layerManager.DiscardObject(obj);
	}

	// Every keystroke while editing mutates the model directly (no second buffer), and Escape restores the
	// snapshot taken when the edit began.
	private void PreviewTextContentEdit(string content)
	{
		if (_syncingFields || !IsEditingTextContent || _editingTextRun == null)
			return;

		content ??= string.Empty;
		// Unchanged content skips the overlay invalidation and bounds recomputation.
		if ((_editingTextRun.Text ?? string.Empty) == content)
			return;

		_editingTextRun.Text = content;

		if (_editingTextObject != null)
		{
			_editingTextObject.InvalidateOverlayGeometry();
			RecomputeSelectionBounds();
			UpdateTextEditBounds(_editingTextObject);
		}
	}

	// Rebuild the edited object's overlay, sync the document in the background, and recompute selection and edit bounds.
	private void RefreshEditingPreview()
	{
		if (_editingTextFacade?.Formatter?.SvgDoc == null || _editingTextObject == null)
			return;

		_editingTextObject.InvalidateOverlayGeometry();
		_editingTextFacade.QueueBackgroundDocumentSync(_layerManager.NotifyPreviewRefreshed);
		RecomputeSelectionBounds();
		UpdateTextEditBounds(_editingTextObject);
	}

	// -- Glyph hiding (while editing, the element's own glyphs are not painted) ---

	// Hide every run's paint for the whole edit; the original paints are kept for restoring.
	private void HideEditingGlyphs(SvgTextBase textElement)
	{
		_editingHiddenPaints = EnumerateSelfAndTextDescendants(textElement)
			.Select(el => (Element: (SvgElement)el, el.Fill, el.Stroke)).ToList();

		foreach (var el in EnumerateSelfAndTextDescendants(textElement))
		{
			SvgElement element = el;
			element.Fill = SvgPaintServer.None;
			element.Stroke = SvgPaintServer.None;
		}
	}

	private void RestoreEditingGlyphs()
	{
		if (_editingHiddenPaints == null)
			return;

		foreach (var (element, fill, stroke) in _editingHiddenPaints)
			if (element is SvgTextBase text)
			{
				text.Fill = fill;
				text.Stroke = stroke;
			}

		_editingHiddenPaints = null;
	}

	// Resolve the run's fill colour by walking up through its text ancestors.
	private static Avalonia.Media.IBrush ResolveEditForeground(SvgTextBase run)
	{
		// The walk stops at the first non-text ancestor, and only plain colour fills count; other
		// paint servers are passed over.
		for (SvgElement current = run; current is SvgTextBase; current = current.Parent)
			if (current.Fill is SvgColourServer colour)
			{
				var c = colour.Colour;
				return new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(c.A, c.R, c.G, c.B));
			}

		return Avalonia.Media.Brushes.Black; // SVG default fill
	}

	private void UpdateTextEditBounds(SvgWorkspaceObject obj)
	{
		var formatter = _editingTextFacade?.Formatter;
		if (_editingTextRun != null)
			TextEditTextAlignment = _editingTextRun.TextAnchor switch
			{
				SvgTextAnchor.Middle => Avalonia.Media.TextAlignment.Center,
				SvgTextAnchor.End => Avalonia.Media.TextAlignment.Right,
				_ => Avalonia.Media.TextAlignment.Left,
			};
		if (_editingTextRun != null && formatter?.SvgDoc != null)
		{
			try
			{
				var docMatrix = SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(formatter.SvgDoc, formatter.SvgPath);
				var (bbox, localMatrix, sizeMm) = SvgElementGeometryBuilder.ComputeTextEditorLayout(
					_editingTextRun, _editingTextRun.Text ?? string.Empty, docMatrix);

				// Match the run that actually paints the glyphs, not the <text> container's own style.
				var (fontStyle, fontWeight) = SvgElementGeometryBuilder.ResolveRunFontFace(_editingTextRun);
				TextEditFontStyle = fontStyle;
				TextEditFontWeight = fontWeight;

				// Lay the editor out at an enlarged scale and map it back down with the same factor, so the box-to-glyphs
				// ratio is unchanged.
				const double renderScale = 64;
				// A 4 mm font gives k = 16 (64 / 4), so the editor uses a 64 mm font. At 1 mm, k
				// is clamped to 32; at 100 mm, k is clamped to 1.
				var k = Math.Clamp(renderScale / sizeMm, 1, 32);
				TextEditFontSize = sizeMm * k;

				// Pad by one extra character advance so the caret stays on-canvas at the line end.
				TextEditWidth = (bbox.Width + sizeMm * 0.75) * k;
				TextEditHeight = bbox.Height * k;

				// Translate in the scaled layout, scale back by 1/k, then apply the run's local
				// matrix and finally the content offset.
				TextEditMatrix = Matrix.CreateTranslation(bbox.Left * k, bbox.Top * k)
				                 * Matrix.CreateScale(1 / k, 1 / k)
				                 * localMatrix
				                 * Matrix.CreateTranslation(ContentOffsetX, ContentOffsetY);
				return;
			}
			catch
			{
				// Fall through to the axis-aligned approximation below.
			}
		}

		var bounds = _boundsProvider(obj);
		if (bounds is null) return;

		TextEditFontSize = FieldFontSizeMm;
		// With a 2 mm font the width pad is max(1.5, 2) = 2, and the width is never below 4.
		TextEditWidth = Math.Max(bounds.Value.Width + Math.Max(FieldFontSizeMm * 0.75, 2), 4);
		TextEditHeight = Math.Max(bounds.Value.Height, FieldFontSizeMm * 1.25);
		TextEditMatrix = Matrix.CreateTranslation(bounds.Value.Left + ContentOffsetX, bounds.Value.Top + ContentOffsetY);
	}

	private void ClearTextContentEditSession()
	{
		IsEditingTextContent = false;
		_editingTextRun = null;
		_editingLineRuns = null;
		_editingTextObject = null;
		_editingTextFacade = null;
		_editingOriginalContent = string.Empty;
		_editingRemoveIfEmpty = false;
	}

	/// <summary>The editable text lines of the single selected text object and their joined content; false when it is not editable.</summary>
	private bool TryGetEditableTextRun(out IReadOnlyList<SvgTextBase> lines, out string content)
	{
		lines = null;
		content = string.Empty;

		// Only a single selected text object can be edited inline.
		if (_layerManager.SelectedObjects.Count != 1 || _layerManager.SelectedObjects[0].Element is not SvgText text)
			return false;

		var runs = SvgElementGeometryBuilder.EnumerateTextRuns(text).ToList();
		if (runs.Count == 0)
		{
			// No runs found: fall back to a single leaf text element.
			var fallbackLeaves = EnumerateSelfAndTextDescendants(text)
				.Where(element => !element.Children.OfType<SvgTextBase>().Any()).ToList();
			if (fallbackLeaves.Count != 1)
				return false;

			lines = fallbackLeaves;
			content = fallbackLeaves[0].Text ?? string.Empty;
			return true;
		}

		if (runs.Count == 1)
		{
			lines = new SvgTextBase[] { runs[0].Run };
			content = runs[0].Content;
			return true;
		}

		// Multi-line block — editable only while every text line is a direct child.
		if (!runs.All(r => ReferenceEquals(r.Run.Parent, text)))
			return false;

		lines = runs.Select(r => r.Run).ToList();
		content = string.Join("\n", runs.Select(r => r.Content));

		return true;
	}
}
