using DorleLix.Modules.Shared.Features.Svg;

namespace DorleLix.Modules.Shared.Components.SvgLayerManager;

/// <summary>
/// Pairs an image filter value with the label shown for it.
/// </summary>
public sealed record FillImageFilterOption(
    SvgGcodeConverter.LayerImageFilter Value,
    string Label);
