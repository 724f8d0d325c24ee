using System.Collections.ObjectModel;
using Avalonia.Media;
using DorleLix.Modules.Shared.Features.Svg.SvgFormatter;
using DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;
using DorleLix.Modules.Shared.Utils;
using ReactiveUI.Fody.Helpers;
using ReactiveUI;
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// One SVG layer group on the workspace. Exposes raster / processing options used in MachineSvgWorkspace.axaml.
/// </summary>
public class SvgWorkspaceLayer : ReactiveObject
{
    /// <summary>
    /// Built once and shared by every layer, so each layer's combo box lists the same enum values
    /// in declaration order.
    /// </summary>
    private static readonly IReadOnlyList<GCodeCommon.RasterResolution> _availableResolutions = Enum.GetValues<GCodeCommon.RasterResolution>().Cast<GCodeCommon.RasterResolution>().ToList();

    [Reactive] public bool IsExpanded { get; set; }

    [Reactive] public bool IsSelected { get; set; }

    [Reactive] public bool IsDropTarget { get; set; }

    [Reactive] public bool IsCurrentSelectionLayer { get; set; }

    [Reactive] public bool IsReorderDragging { get; set; }

    private int _order;

    /// <summary>
    /// The group element is held by reference, and Objects starts empty until it is filled.
    /// </summary>
    public SvgWorkspaceLayer(LayerParameters layerParameters, SvgGroup groupElement)
    {
        LayerParameters = layerParameters;
        GroupElement = groupElement;
        this.Objects = new ObservableCollection<SvgWorkspaceObject>();
    }

    public IReadOnlyList<GCodeCommon.RasterResolution> AvailableResolutions => _availableResolutions;

    public IReadOnlyList<GCodeCommon.RasterMode> AvailableFillingTypes => GCodeCommon.FillingTypeOptions;

    public MachineFeatures MachineFeatures => MachineFeatures.Instance;

    public LayerParameters LayerParameters { get; }

    public SvgGroup GroupElement { get; }

    public ObservableCollection<SvgWorkspaceObject> Objects { get; }

    public int Order
    {
        get => this._order;
        set
        {
            // WiggleReverse, DisplayLabel and both swatches are computed from Order and have no
            // backing fields. Their change notifications are raised here so the bindings refresh.
            this.RaiseAndSetIfChanged(ref this._order, value);
            this.RaisePropertyChanged(nameof(WiggleReverse));
            this.RaisePropertyChanged(nameof(DisplayLabel));
            this.RaisePropertyChanged(nameof(SwatchBrush));
            this.RaisePropertyChanged(nameof(SwatchFillBrush));
        }
    }

    /// <summary>
    /// Odd orders alternate direction. For example, Order 3 gives true and Order 4 gives false. A
    /// negative odd order gives a remainder of -1, which yields false.
    /// </summary>
    public bool WiggleReverse => this.Order % 2 == 1;

    /// <summary>
    /// Numeric label derived from <see cref="Order"/>.
    /// </summary>
    public string DisplayLabel => this.Order.ToString();

    /// <summary>
    /// Full layer name used only for tooltip.
    /// </summary>
    public string TooltipLabel => LayerParameters.Name;

    /// <summary>
    /// Solid swatch colour for <see cref="Order"/>, matching the on-canvas overlay.
    /// </summary>
    public IBrush SwatchBrush => LayerColorPalette.GetBrush(this.Order);

    /// <summary>
    /// Semi-transparent fill swatch matching the on-canvas overlay.
    /// </summary>
    public IBrush SwatchFillBrush => LayerColorPalette.GetFillBrush(this.Order, 0.15);

    /// <summary>
    /// Call after colour transfer rewrites fill/stroke on this layer.
    /// </summary>
    public void RefreshSwatch()
    {
        // Raising these events makes bound views read the brushes again from LayerColorPalette for
        // the current Order.
        this.RaisePropertyChanged(nameof(SwatchBrush));
        this.RaisePropertyChanged(nameof(SwatchFillBrush));
    }
}
