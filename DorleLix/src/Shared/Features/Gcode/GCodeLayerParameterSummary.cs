/*
 * Holds one G-code layer's parameters for display. Identity, mode and advanced values are set once
 * at creation, while visibility and four machine settings can be changed later and raise change
 * notifications for bindings. Each parameter has a display string that shows "-" when the value is
 * null. Mode-based flags tell the view which advanced parameters apply to the layer.
 */
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;
using ReactiveUI;
using System.Globalization;

namespace DorleLix.Modules.Shared.Features.Gcode;

/// <summary>
/// Parameter-only projection of a <c>.nc</c> layer, with display strings for each parameter.
/// </summary>
public class GCodeLayerParameterSummary : ReactiveObject {
    /// <summary>
    /// New summaries start visible, and the setter notifies only when the value actually changes.
    /// </summary>
    private bool _isVisible = true;
    private float? _powerPercent;
    private int? _velocityPercent;
    private float? _frequencyKhz;
    private float? _qPulseUs;

    public int Index { get; init; }
    public string LayerId { get; init; } = string.Empty;
    public int SvgOrder { get; init; }
    public GcodeMode LayerMode { get; init; } = GcodeMode.None;
    /// <summary>
    /// The velocity range defaults to 1 to 4000, and this type only stores these bounds.
    /// </summary>
    public int VelocityMinimum { get; init; } = 1;
    public int VelocityMaximum { get; init; } = 4000;

    public bool IsVisible {
        get => _isVisible;
        set => this.RaiseAndSetIfChanged(ref _isVisible, value);
    }

    public float? PowerPercent {
        get => _powerPercent;
        set {
            this.RaiseAndSetIfChanged(ref _powerPercent, value);
            // PowerDisplay is raised on every set, even when the value is unchanged, so the
            // formatted text stays in step with PowerPercent. The other three setters follow the
            // same pattern.
            this.RaisePropertyChanged(nameof(PowerDisplay));
        }
    }

    public int? VelocityPercent {
        get => _velocityPercent;
        set {
            this.RaiseAndSetIfChanged(ref _velocityPercent, value);
            this.RaisePropertyChanged(nameof(VelocityDisplay));
        }
    }

    public float? FrequencyKhz {
        get => _frequencyKhz;
        set {
            this.RaiseAndSetIfChanged(ref _frequencyKhz, value);
            this.RaisePropertyChanged(nameof(FrequencyDisplay));
        }
    }

    public float? QPulseUs {
        get => _qPulseUs;
        set {
            this.RaiseAndSetIfChanged(ref _qPulseUs, value);
            this.RaisePropertyChanged(nameof(QPulseDisplay));
        }
    }

    /// <summary>
    /// "0.#" keeps at most one decimal, so 20.0 shows as "20 kHz" and 12.34 as "12.3 kHz". The
    /// invariant culture keeps the decimal point as '.'.
    /// </summary>
    public string FrequencyDisplay => FrequencyKhz is { } v ? v.ToString("0.#", CultureInfo.InvariantCulture) + " kHz" : "-";
    public string QPulseDisplay => QPulseUs is { } v ? v.ToString("0.##", CultureInfo.InvariantCulture) + " µs" : "-";

    public int? Passes { get; init; }
    public float? FillingLineSpacingMm { get; init; }
    public int? Threshold { get; init; }
    public float? FillAngleDeg { get; init; }
    public float? FillAngle2Deg { get; init; }

    /// <summary>True when the layer has at least one advanced parameter.</summary>
    public bool HasAdvancedParameters => Passes is not null || FillingLineSpacingMm is not null
        || Threshold is not null || FillAngleDeg is not null;

    /// <summary>True when the layer has a cross-hatch angle (the second fill angle).</summary>
    public bool HasCrossHatch => FillAngle2Deg is not null;

    /// <summary>
    /// Passes apply to three modes and filling parameters only to Preenchimento.
    /// SupportsAdvancedParameters is their union, so a layer in None mode reports no advanced
    /// support.
    /// </summary>
    public bool SupportsPasses => LayerMode is GcodeMode.Corte or GcodeMode.Preenchimento or GcodeMode.Contorno;
    public bool SupportsFillingParameters => LayerMode is GcodeMode.Preenchimento;
    public bool SupportsAdvancedParameters => SupportsPasses || SupportsFillingParameters;
    public string PassesDisplay => Passes is { } v ? v.ToString(CultureInfo.InvariantCulture) : "-";
    /// <summary>
    /// Spacing always shows three decimals, so 0.05 shows as "0.050 mm".
    /// </summary>
    public string FillingLineSpacingDisplay => FillingLineSpacingMm is { } v ? v.ToString("0.000", CultureInfo.InvariantCulture) + " mm" : "-";
    public string ThresholdDisplay => Threshold is { } v ? v.ToString(CultureInfo.InvariantCulture) : "-";
    public string FillAngleDisplay => FillAngleDeg is { } v ? v.ToString("0.#", CultureInfo.InvariantCulture) + "°" : "-";
    public string FillAngle2Display => FillAngle2Deg is { } v ? v.ToString("0.#", CultureInfo.InvariantCulture) + "°" : "-";
    public string PowerDisplay => PowerPercent is { } v ? v.ToString("0.##", CultureInfo.InvariantCulture) + "%" : "-";
    /// <summary>
    /// This one is built by string interpolation instead of an invariant-culture format, so 150
    /// shows as "150 mm/s".
    /// </summary>
    public string VelocityDisplay => VelocityPercent is { } v ? $"{v} mm/s" : "-";
}
