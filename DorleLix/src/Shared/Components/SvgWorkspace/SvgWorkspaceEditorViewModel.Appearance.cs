/*
 * Changes the fill, stroke, opacity, stroke width and text style of the selected SVG objects, and
 * keeps the panel's fill and stroke fields in step with the document. Each action finds its
 * targets by walking every selected element and its descendants. Shapes and text count for fill;
 * lines also count for stroke. It writes the new values onto the elements, keeps one entry per
 * element that actually changed, records those entries as a single history operation and calls
 * CommitGeometryMutation with the selection. The Recompute methods then rebuild the Can/Is flags
 * and copy the first target's values into the picker fields. The shared _syncingFields flag is set
 * while those fields are written, and ApplyTextStyle and every BeginPaintChange caller return
 * early while it is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using Svg;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

/// <summary>
/// Appearance styles for the object action panel — fill and stroke badges. Each commit walks the selection back from
/// the SVG document so the flags always reflect what is actually drawn, including when the selection is a group.
/// </summary>
public partial class SvgWorkspaceEditorViewModel
{
    /// <summary>
    /// Applies a text-style mutation to every selected <see cref="SvgText"/> as one undoable operation. Snapshots are
    /// taken of each text element and its text descendants before and after <paramref name="mutate"/> runs; elements
    /// whose snapshot did not change are dropped from the record.
    /// </summary>
    private void ApplyTextStyle(Action<SvgText> mutate)
    {
        // Returning while fields are being synced means a field write made during
        // SyncFillFieldsFromSelection or SyncStrokeFieldsFromSelection cannot turn into a style
        // change or a history entry.
        if (_syncingFields) return;

        List<SvgText> texts = _layerManager.SelectedObjects
            .Select(o => o.Element)
            .OfType<SvgText>()
            .ToList();
        SvgModuleFacade? facade = _layerManager.SelectedSvg;
        if (texts.Count == 0 || facade?.Formatter?.SvgDoc == null) return;

        // Snapshots cover each text's nested SvgTextBase children too, so a mutation that reaches
        // into child spans is still recorded even though mutate only receives the top-level texts.
        List<SvgTextBase> targets = texts.SelectMany(EnumerateSelfAndTextDescendants).ToList();
        // The before list is built in the same order as targets, which lets the index i below pair
        // each element with its own before snapshot.
        List<TextStyleOperation.Snapshot> before = targets.Select(TextStyleOperation.Snapshot.Capture).ToList();

        foreach (SvgText text in texts)
        {
            mutate(text);
        }

        List<TextStyleOperation.Entry> entries = targets
            .Select((element, i) => new TextStyleOperation.Entry(element, before[i], TextStyleOperation.Snapshot.Capture(element)))
            .Where(entry => entry.Before != entry.After)
            .ToList();
        // A mutation that changed nothing leaves no history entry and does not call
        // CommitGeometryMutation.
        if (entries.Count == 0) return;

        _layerManager.RecordHistory(new TextStyleOperation(entries));
        CommitGeometryMutation(facade, _layerManager.SelectedObjects.ToList());
    }

    /// <summary>
    /// Depth-first, pre-order walk that yields the element itself and then every SvgTextBase below
    /// it. Recursion only follows text children, so the walk stops at any non-text child.
    /// </summary>
    private static IEnumerable<SvgTextBase> EnumerateSelfAndTextDescendants(SvgTextBase element)
    {
        yield return element;
        foreach (SvgTextBase child in ((SvgElement)element).Children.OfType<SvgTextBase>())
        {
            foreach (SvgTextBase descendant in EnumerateSelfAndTextDescendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Fill toggle for the whole selection: when any drawable area (text included) lacks a fill, every drawable
    /// area gets a black fill; when all are filled, every drawable area gets <see cref="SvgPaintServer.None"/>.
    /// One undoable operation covers all of it.
    /// </summary>
    public void ToggleSelectionFill()
    {
        CommitTextContentEdit();
        SvgModuleFacade? facade = _layerManager.SelectedSvg;
        if (!HasSelection || facade?.Formatter?.SvgDoc == null) return;

        // A selected group is not fillable itself, so it contributes only its drawable
        // descendants. Distinct removes an element reached twice, for example when a group and one
        // of its children are both selected.
        List<SvgElement> targets = _layerManager.SelectedObjects
            .SelectMany(o => EnumerateFillTargets(o.Element))
            .Distinct()
            .ToList();
        if (targets.Count == 0) return;

        // Any unfilled target switches the whole set to filled. With three targets of which two
        // are filled, fillAll is true and all three end up black.
        bool fillAll = !targets.All(IsElementFilled);
        List<FillStyleOperation.Entry> entries = [];
        foreach (SvgElement element in targets)
        {
            SvgPaintServer before = element.Fill;
            SvgPaintServer after = fillAll ? new SvgColourServer(System.Drawing.Color.Black) : SvgPaintServer.None;
            // Targets that already hold the resulting paint produce no entry, so the history
            // operation lists only elements that changed.
            if (SamePaint(before, after)) continue;

            element.Fill = after;
            entries.Add(new FillStyleOperation.Entry(element, before, after));
        }

        if (entries.Count == 0) return;

        _layerManager.RecordHistory(new FillStyleOperation(entries));
        CommitGeometryMutation(facade, _layerManager.SelectedObjects.ToList());
        // The flags are rebuilt from the document after the write, so the badge shows what is now
        // drawn rather than the value that was just toggled.
        RecomputeFillState();
    }

    /// <summary>
    /// Stroke toggle for the whole selection at the object's own stroke width: when any
    /// area lacks a stroke, every area is stroked black; when all are stroked, strokes are removed entirely.
    /// One undoable operation covers all of it.
    /// </summary>
    public void ToggleSelectionStroke()
    {
        CommitTextContentEdit();
        SvgModuleFacade? facade = _layerManager.SelectedSvg;
        if (!HasSelection || facade?.Formatter?.SvgDoc == null) return;

        List<SvgElement> targets = _layerManager.SelectedObjects
            .SelectMany(o => EnumerateStrokeTargets(o.Element))
            .Distinct()
            .ToList();
        if (targets.Count == 0) return;

        // IsElementStroked treats a zero stroke width as unstroked. A selection whose only stroke
        // has width 0 is therefore stroked in black at ResolveStrokeWidth's width, not cleared.
        bool addStroke = !targets.All(IsElementStroked);
        List<StrokeStyleOperation.Entry> entries = [];
        foreach (SvgElement element in targets)
        {
            SvgPaintServer beforeStroke = element.Stroke;
            SvgUnit beforeWidth = element.StrokeWidth;
            SvgPaintServer afterStroke = addStroke ? new SvgColourServer(System.Drawing.Color.Black) : SvgPaintServer.None;
            // Removing a stroke keeps the existing width, so the entry records only a paint
            // change. Adding one takes the width from ResolveStrokeWidth.
            SvgUnit afterWidth = addStroke ? ResolveStrokeWidth(element) : beforeWidth;
            if (SamePaint(beforeStroke, afterStroke) && afterWidth.Equals(beforeWidth)) continue;

            element.Stroke = afterStroke;
            element.StrokeWidth = afterWidth;
            entries.Add(new StrokeStyleOperation.Entry(element, beforeStroke, afterStroke, beforeWidth, afterWidth));
        }

        if (entries.Count == 0) return;

        _layerManager.RecordHistory(new StrokeStyleOperation(entries));
        CommitGeometryMutation(facade, _layerManager.SelectedObjects.ToList());
        RecomputeStrokeState();
    }

    /// <summary>
    /// Inverts every fill and stroke in the selection as one undoable operation: black becomes white, white
    /// becomes black, colors flip channel-wise. Fully transparent paints (no fill / no stroke) are left alone.
    /// </summary>
    public void InvertSelectionColors()
    {
        CommitTextContentEdit();
        SvgModuleFacade? facade = _layerManager.SelectedSvg;
        if (!HasSelection || facade?.Formatter?.SvgDoc == null) return;

        // These sequences stay lazy until the loops below. Each element's current paint is read
        // there, before any element is written.
        IEnumerable<SvgElement> fillTargets = _layerManager.SelectedObjects
            .SelectMany(o => EnumerateFillTargets(o.Element))
            .Distinct();
        IEnumerable<SvgElement> strokeTargets = _layerManager.SelectedObjects
            .SelectMany(o => EnumerateStrokeTargets(o.Element))
            .Distinct();

        List<InvertColorsOperation.Entry> entries = [];
        // An element that is both fillable and strokeable gets two entries, one for each channel,
        // and both are captured from the original paints.
        foreach (SvgElement element in fillTargets)
        {
            if (TryInvertPaint(element.Fill, out SvgPaintServer? after))
            {
                entries.Add(new InvertColorsOperation.Entry(element, InvertColorsOperation.Channel.Fill, element.Fill, after));
            }
        }

        foreach (SvgElement element in strokeTargets)
        {
            if (TryInvertPaint(element.Stroke, out SvgPaintServer? after))
            {
                entries.Add(new InvertColorsOperation.Entry(element, InvertColorsOperation.Channel.Stroke, element.Stroke, after));
            }
        }

        if (entries.Count == 0) return;

        // Writing happens only after all entries exist, so no paint is inverted twice and nothing
        // is touched when the list is empty.
        foreach (InvertColorsOperation.Entry entry in entries)
        {
            if (entry.Channel == InvertColorsOperation.Channel.Fill) entry.Element.Fill = entry.After;
            else entry.Element.Stroke = entry.After;
        }

        _layerManager.RecordHistory(new InvertColorsOperation(entries));
        CommitGeometryMutation(facade, _layerManager.SelectedObjects.ToList());
        RecomputeFillState();
        RecomputeStrokeState();
    }

    /// <summary>
    /// Only plain colour paints are inverted. Other paint server types return false and stay as
    /// they are. Alpha is kept and each RGB channel becomes 255 minus itself, so (10, 200, 255)
    /// becomes (245, 55, 0).
    /// </summary>
    private static bool TryInvertPaint(SvgPaintServer paint, out SvgPaintServer? inverted)
    {
        inverted = null;
        if (paint is not SvgColourServer colour || ReferenceEquals(paint, SvgPaintServer.None)) return false;

        System.Drawing.Color c = colour.Colour;
        inverted = new SvgColourServer(System.Drawing.Color.FromArgb(c.A, 255 - c.R, 255 - c.G, 255 - c.B));
        return true;
    }

    /// <summary>A color picked from the fill swatch applies to every drawable area in the selection, as one operation.</summary>
    public void ApplyFillColor(Color color)
    {
        List<SvgElement> targets = BeginPaintChange(stroke: false, out SvgModuleFacade? facade);
        if (facade == null || targets.Count == 0) return;

        // ToDrawingColor forces alpha to 255, so the picked colour's own alpha is dropped and
        // transparency is left to FillOpacity and StrokeOpacity.
        System.Drawing.Color drawing = ToDrawingColor(color);
        List<FillStyleOperation.Entry> entries = [];
        foreach (SvgElement element in targets)
        {
            SvgPaintServer before = element.Fill;
            SvgPaintServer after = new SvgColourServer(drawing);
            if (SamePaint(before, after)) continue;

            element.Fill = after;
            entries.Add(new FillStyleOperation.Entry(element, before, after));
        }

        if (entries.Count == 0) return;

        _layerManager.RecordHistory(new FillStyleOperation(entries));
        CommitGeometryMutation(facade, _layerManager.SelectedObjects.ToList());
        RecomputeFillState();
    }

    public void ApplyFillOpacity(double percent)
    {
        ApplyPaintOpacity(percent, stroke: false);
    }

    /// <summary>A color picked from the stroke swatch applies to every drawable area in the selection, as one operation.</summary>
    public void ApplyStrokeColor(Color color)
    {
        List<SvgElement> targets = BeginPaintChange(stroke: true, out SvgModuleFacade? facade);
        if (facade == null || targets.Count == 0) return;

        System.Drawing.Color drawing = ToDrawingColor(color);
        List<StrokeStyleOperation.Entry> entries = [];
        foreach (SvgElement element in targets)
        {
            SvgPaintServer beforeStroke = element.Stroke;
            SvgUnit beforeWidth = element.StrokeWidth;
            SvgPaintServer afterStroke = new SvgColourServer(drawing);
            // A colour change also sets the width from ResolveStrokeWidth. Giving an unstroked
            // element a colour therefore gives it a usable width in the same entry.
            SvgUnit afterWidth = ResolveStrokeWidth(element);
            if (SamePaint(beforeStroke, afterStroke) && afterWidth.Equals(beforeWidth)) continue;

            element.Stroke = afterStroke;
            element.StrokeWidth = afterWidth;
            entries.Add(new StrokeStyleOperation.Entry(element, beforeStroke, afterStroke, beforeWidth, afterWidth));
        }

        if (entries.Count == 0) return;

        _layerManager.RecordHistory(new StrokeStyleOperation(entries));
        CommitGeometryMutation(facade, _layerManager.SelectedObjects.ToList());
        RecomputeStrokeState();
    }

    public void ApplyStrokeOpacity(double percent)
    {
        ApplyPaintOpacity(percent, stroke: true);
    }

    /// <summary>
    /// Sets the stroke width in display millimeters, converted to user units with each element's
    /// mm-per-user-unit scale.
    /// </summary>
    public void ApplyStrokeWidth(double millimeters)
    {
        // Zero or negative widths are ignored rather than clamped.
        List<SvgElement> targets = BeginPaintChange(stroke: true, out SvgModuleFacade? facade);
        if (facade == null || targets.Count == 0 || millimeters <= 0d) return;

        List<StrokeStyleOperation.Entry> entries = [];
        foreach (SvgElement element in targets)
        {
            SvgUnit before = element.StrokeWidth;
            // Millimeters are divided by the element's own scale. If ComputeMmPerUserUnit returns
            // 0.25, a 0.5 mm request becomes 2 user units.
            SvgUnit after = new(SvgUnitType.User, (float)(millimeters / ComputeMmPerUserUnit(element)));
            if (after.Equals(before)) continue;

            element.StrokeWidth = after;
            SvgPaintServer stroke = element.Stroke;
            // The stroke paint is stored as both before and after, so undoing this entry restores
            // only the width.
            entries.Add(new StrokeStyleOperation.Entry(element, stroke, stroke, before, after));
        }

        if (entries.Count == 0) return;

        _layerManager.RecordHistory(new StrokeStyleOperation(entries));
        CommitGeometryMutation(facade, _layerManager.SelectedObjects.ToList());
        RecomputeStrokeState();
    }

    private void ApplyPaintOpacity(double percent, bool stroke)
    {
        List<SvgElement> targets = BeginPaintChange(stroke, out SvgModuleFacade? facade);
        if (facade == null || targets.Count == 0) return;

        // The percentage is clamped to 0..1, so 150 becomes 1 and -20 becomes 0.
        float alpha = (float)Math.Clamp(percent / 100d, 0d, 1d);
        List<PaintOpacityOperation.Entry> entries = [];
        foreach (SvgElement element in targets)
        {
            float before = stroke ? element.StrokeOpacity : element.FillOpacity;
            // The tolerance skips elements whose opacity differs from the target only by float
            // rounding, which avoids recording empty history entries.
            if (Math.Abs(before - alpha) < 0.0001f) continue;

            if (stroke) element.StrokeOpacity = alpha;
            else element.FillOpacity = alpha;
            entries.Add(new PaintOpacityOperation.Entry(element, before, alpha));
        }

        if (entries.Count == 0) return;

        _layerManager.RecordHistory(new PaintOpacityOperation(entries, stroke));
        CommitGeometryMutation(facade, _layerManager.SelectedObjects.ToList());
        if (stroke)
        {
            RecomputeStrokeState();
        }
        else
        {
            RecomputeFillState();
        }
    }

    /// <summary>
    /// Shared entry point for the paint-change actions. It returns an empty list and a null facade
    /// while fields are syncing, when nothing is selected, or when there is no SVG document.
    /// Callers check both values before writing anything.
    /// </summary>
    private List<SvgElement> BeginPaintChange(bool stroke, out SvgModuleFacade? facade)
    {
        facade = null;
        if (_syncingFields) return [];

        // CommitTextContentEdit runs before the targets are read, and the Toggle and Invert
        // actions call it in the same position.
        CommitTextContentEdit();
        SvgModuleFacade? selectedSvg = _layerManager.SelectedSvg;
        if (!HasSelection || selectedSvg?.Formatter?.SvgDoc == null) return [];

        facade = selectedSvg;
        return _layerManager.SelectedObjects
            .SelectMany(o => stroke ? EnumerateStrokeTargets(o.Element) : EnumerateFillTargets(o.Element))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Recomputes the fill flags and syncs the picker/slider fields from the current selection, walking the SVG
    /// document so a group reports its combined drawable targets.
    /// </summary>
    private void RecomputeFillState()
    {
        // No Distinct here, because duplicates do not change the All check or the count test.
        List<SvgElement> targets = _layerManager.SelectedObjects
            .SelectMany(o => EnumerateFillTargets(o.Element))
            .ToList();

        CanFillSelection = targets.Count > 0;
        // An empty target list gives false for both flags rather than the true that All returns on
        // an empty sequence.
        IsSelectionFilled = CanFillSelection && targets.All(IsElementFilled);
        SyncFillFieldsFromSelection(targets);
    }

    private void RecomputeStrokeState()
    {
        List<SvgElement> targets = _layerManager.SelectedObjects
            .SelectMany(o => EnumerateStrokeTargets(o.Element))
            .ToList();

        CanStrokeSelection = targets.Count > 0;
        IsSelectionStroked = CanStrokeSelection && targets.All(IsElementStroked);
        SyncStrokeFieldsFromSelection(targets);
    }

    private void SyncFillFieldsFromSelection(IReadOnlyList<SvgElement> targets)
    {
        // With no targets the fields keep their last values instead of being reset.
        if (targets.Count == 0) return;

        // The previous value is restored instead of writing false, so a nested sync does not clear
        // the flag while an outer sync is still running.
        bool previous = _syncingFields;
        _syncingFields = true;
        try
        {
            // Only the first target is read, so a mixed selection shows that element's colour. A
            // missing or non-colour paint shows as black.
            Avalonia.Media.Color? color = ReadPaintColor(targets[0].Fill);
            FillColor = color ?? Avalonia.Media.Colors.Black;
            FillOpacityPercent = ToOpacityPercent(targets[0].FillOpacity);
        }
        finally
        {
            _syncingFields = previous;
        }
    }

    private void SyncStrokeFieldsFromSelection(IReadOnlyList<SvgElement> targets)
    {
        if (targets.Count == 0) return;

        bool previous = _syncingFields;
        _syncingFields = true;
        try
        {
            Avalonia.Media.Color? color = ReadPaintColor(targets[0].Stroke);
            StrokeColor = color ?? Avalonia.Media.Colors.Black;
            StrokeOpacityPercent = ToOpacityPercent(targets[0].StrokeOpacity);
            // Converts the user-unit width back to millimeters using the same scale as
            // ApplyStrokeWidth and rounds to two decimals. For example, 2 user units at 0.25 mm
            // per unit show as 0.5.
            StrokeWidthMm = Math.Round(ResolveStrokeWidth(targets[0]).Value * ComputeMmPerUserUnit(targets[0]), 2);
        }
        finally
        {
            _syncingFields = previous;
        }
    }

    private static Avalonia.Media.Color? ReadPaintColor(SvgPaintServer paint)
    {
        if (paint is not SvgColourServer colour || ReferenceEquals(paint, SvgPaintServer.None)) return null;

        // Alpha is not copied into the result, because transparency is shown through the opacity
        // fields.
        return Avalonia.Media.Color.FromRgb(colour.Colour.R, colour.Colour.G, colour.Colour.B);
    }

    private static System.Drawing.Color ToDrawingColor(Avalonia.Media.Color color)
        => System.Drawing.Color.FromArgb(255, color.R, color.G, color.B);

    /// <summary>
    /// 0.456 becomes 46, and values outside 0..1 are clamped first.
    /// </summary>
    private static double ToOpacityPercent(float opacity) => Math.Round(Math.Clamp(opacity, 0f, 1f) * 100d, 0);

    /// <summary>
    /// Groups and other containers are not in this list, so they are only walked through and never
    /// styled themselves.
    /// </summary>
    private static bool IsAreaFillable(SvgElement element)
        => element is SvgRectangle or SvgEllipse or SvgCircle or SvgPolygon or SvgPath or SvgTextBase;

    /// <summary>
    /// Lines can be stroked but never filled.
    /// </summary>
    private static bool IsStrokeable(SvgElement element) => IsAreaFillable(element) || element is SvgLine;

    private static IEnumerable<SvgElement> EnumerateFillTargets(SvgElement element) => EnumerateTargets(element, IsAreaFillable);

    private static IEnumerable<SvgElement> EnumerateStrokeTargets(SvgElement element) => EnumerateTargets(element, IsStrokeable);

    /// <summary>
    /// Pre-order walk over all children, whatever their type, that yields the element itself when
    /// it matches and then every matching descendant.
    /// </summary>
    private static IEnumerable<SvgElement> EnumerateTargets(SvgElement element, Func<SvgElement, bool> match)
    {
        if (match(element)) yield return element;
        foreach (SvgElement child in element.Children)
        {
            foreach (SvgElement nested in EnumerateTargets(child, match)) yield return nested;
        }
    }

    private static bool IsElementFilled(SvgElement element)
    {
        SvgPaintServer fill = element.Fill;
        if (fill == null || ReferenceEquals(fill, SvgPaintServer.None)) return false;
        // A colour with alpha 0 counts as unfilled. Any other paint server type, such as a
        // gradient reference, counts as filled.
        if (fill is SvgColourServer colour) return colour.Colour.A != 0;

        return true;
    }

    private static bool IsElementStroked(SvgElement element)
    {
        SvgPaintServer stroke = element.Stroke;
        if (stroke == null || ReferenceEquals(stroke, SvgPaintServer.None)) return false;
        if (stroke is SvgColourServer colour && colour.Colour.A == 0) return false;

        // Even a visible stroke paint counts as not stroked when its width is zero or negative.
        return element.StrokeWidth.Value > 0f;
    }

}
