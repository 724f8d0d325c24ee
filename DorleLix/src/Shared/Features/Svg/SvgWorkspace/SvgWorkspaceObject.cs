using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media;
using DorleLix.Modules.Shared.Features.Svg.SvgFormatter;
using ReactiveUI.Fody.Helpers;
using ReactiveUI;
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// One selectable SVG element inside a layer group (rect, path, etc.).
/// </summary>
public class SvgWorkspaceObject : ReactiveObject
{
    /// <summary>
    /// All cached overlay geometry is expressed through this transform. The caches hold only while
    /// the element and transform stay unchanged.
    /// </summary>
    private readonly Matrix _documentToMm;

    private const double LayerIndent = 24d;
    private const double GroupIndent = 14d;

    private IReadOnlyList<Geometry>? _overlayGeometries;
    private IReadOnlyList<Geometry>? _overlayHitGeometries;
    private IReadOnlyList<Geometry>? _overlayStrokeBandGeometries;
    private Rect? _overlayBounds;
    /// <summary>
    /// This flag is separate because null is a valid result for the bounds when there are no parts,
    /// so null alone cannot mean "not yet built".
    /// </summary>
    private bool _overlayBoundsBuilt;
    /// <summary>
    /// A nullable bool tells "not computed" apart from a computed false.
    /// </summary>
    private bool? _overlayHasFill;

    public ObservableCollection<SvgWorkspaceObject> Children { get; } = new();

    public SvgWorkspaceObject(
        SvgElement element,
        string elementTypeLabel,
        int objectNumber,
        SvgWorkspaceLayer ownerLayer,
        Matrix documentToMm,
        SvgWorkspaceObject? parentObject = null)
    {
        Element = element;
        ElementTypeLabel = elementTypeLabel;
        ObjectNumber = objectNumber;
        OwnerLayer = ownerLayer;
        _documentToMm = documentToMm;
        ParentObject = parentObject;
        // Visibility and lock state are read from the element only once, at construction.
        IsVisible = !SvgFormatterHelpers.IsElementHidden(element);
        IsLocked = SvgFormatterHelpers.IsElementLocked(element);
    }

    public SvgElement Element { get; }

    /// <summary>
    /// Shape-specific label (Rectangle, Path, Circle, …) without bounds.
    /// </summary>
    public string ElementTypeLabel { get; }

    public int ObjectNumber { get; }

    /// <summary>
    /// Type + 1-based document order within the layer.
    /// </summary>
    public string DisplayName => $"{ElementTypeLabel} {ObjectNumber}";

    public SvgWorkspaceLayer OwnerLayer { get; }

    public bool IsGroup => Element is SvgGroup;

    public SvgWorkspaceObject? ParentObject { get; }

    /// <summary>
    /// This follows the SVG tree rather than ParentObject, and is null when the direct parent is
    /// not a group.
    /// </summary>
    public SvgGroup? ParentGroup => Element.Parent as SvgGroup;

    /// <summary>
    /// 0 for direct layer children; increases for each nested &lt;g&gt;.
    /// </summary>
    public int Depth => (ParentObject is null) ? 0 : ParentObject.Depth + 1;

    /// <summary>
    /// Depth 2, for example, gives a left margin of 24 + 2 × 14 = 52.
    /// </summary>
    public Thickness IndentMargin => new(LayerIndent + Depth * GroupIndent, 0, 0, 0);

    [Reactive] public bool IsExpanded { get; set; }

    /// <summary>
    /// Cached overlay outline in mm-space, built on first request.
    /// </summary>
    public IReadOnlyList<Geometry> OverlayGeometries =>
        _overlayGeometries ??= SvgElementGeometryBuilder.BuildParts(Element, _documentToMm);

    /// <summary>
    /// Cached hit-test geometry: dedicated hit parts when the element contains text,
    /// otherwise <see cref="OverlayGeometries"/>.
    /// </summary>
    public IReadOnlyList<Geometry> OverlayHitGeometries =>
        _overlayHitGeometries ??= SvgElementGeometryBuilder.ContainsText(Element)
            ? SvgElementGeometryBuilder.BuildHitParts(Element, _documentToMm)
            : OverlayGeometries;

    /// <summary>
    /// Geometry for the stroke band only (no interior fill), for band-only hit testing.
    /// </summary>
    public IReadOnlyList<Geometry> OverlayStrokeBandGeometries =>
        _overlayStrokeBandGeometries ??= SvgElementGeometryBuilder.BuildStrokeBandParts(Element, _documentToMm);

    /// <summary>
    /// Cached union bounds for this element's overlay (all parts).
    /// </summary>
    public Rect? OverlayBounds
    {
        get
        {
            if (_overlayBoundsBuilt)
                return _overlayBounds;

            Rect? union = null;
            foreach (var geometry in OverlayGeometries)
            {
                var r = geometry.Bounds;
                // The first part's bounds seed the union. When there are no parts, the result
                // stays null.
                union = union is { } u ? u.Union(r) : r;
            }

            _overlayBounds = union;
            _overlayBoundsBuilt = true;
            return _overlayBounds;
        }
    }

    /// <summary>
    /// True when the element (or descendants) is filled and can contain a point.
    /// </summary>
    public bool OverlayHasFill => _overlayHasFill ??= SvgElementGeometryBuilder.HasOverlayFill(Element);

    public void InvalidateOverlayGeometry()
    {
        // Every cache is cleared together, because hit geometries may be the same list as overlay
        // geometries and the bounds are derived from them.
        _overlayGeometries = null;
        _overlayHitGeometries = null;
        _overlayStrokeBandGeometries = null;
        _overlayBounds = null;
        _overlayBoundsBuilt = false;
        _overlayHasFill = null;
        // Change notifications make bound views read the getters again, which rebuild the caches
        // lazily.
        this.RaisePropertyChanged(nameof(OverlayGeometries));
        this.RaisePropertyChanged(nameof(OverlayHitGeometries));
        this.RaisePropertyChanged(nameof(OverlayStrokeBandGeometries));
        this.RaisePropertyChanged(nameof(OverlayBounds));
        this.RaisePropertyChanged(nameof(OverlayHasFill));
    }

    private bool _isSelected;

    /// <summary>
    /// True when this object is the active workspace selection.
    /// </summary>
    public bool IsSelected
    {
        get => this._isSelected;
        set
        {
            this.RaiseAndSetIfChanged(ref this._isSelected, value);
            // IsSelectedInPanel depends on both selection flags, so each setter raises it.
            this.RaisePropertyChanged(nameof(IsSelectedInPanel));
        }
    }

    private bool _isSelectedViaLayer;

    /// <summary>
    /// True when this object is highlighted because its parent layer is selected.
    /// </summary>
    public bool IsSelectedViaLayer
    {
        get => this._isSelectedViaLayer;
        set
        {
            this.RaiseAndSetIfChanged(ref this._isSelectedViaLayer, value);
            this.RaisePropertyChanged(nameof(IsSelectedInPanel));
        }
    }

    /// <summary>
    /// Selected directly rather than through its layer.
    /// </summary>
    public bool IsSelectedInPanel => IsSelected && !IsSelectedViaLayer;

    [Reactive] public bool IsDropTarget { get; set; }

    [Reactive] public bool IsVisible { get; set; }

    [Reactive] public bool IsLocked { get; set; }

    /// <summary>
    /// Effective lock state: object-level lock or parent layer lock.
    /// </summary>
    public bool EffectiveIsLocked => IsLocked || OwnerLayer.LayerParameters.IsLocked;
}
