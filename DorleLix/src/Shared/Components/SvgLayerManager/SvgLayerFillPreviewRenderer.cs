using DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;
using SkiaSharp;

namespace DorleLix.Modules.Shared.Components.SvgLayerManager;

/// <summary>
/// Prévia do preenchimento de uma camada: o que o laser vai queimar, preto sobre branco, na
/// mesma resolução e com o mesmo filtro e limiar da impressão.
/// </summary>
public static class SvgLayerFillPreviewRenderer
{
    /// <summary>Teto de pixels da prévia, o mesmo da conversão.</summary>
    private const long MaxPreviewPixels = 32000000L;

    /// <summary>
    /// Retorna o bitmap da prévia (quem chama o descarta), ou null quando a camada não tem nada
    /// a preencher.
    /// </summary>
    public static SKBitmap? RenderThresholdPreview(SvgLayerRasterizer rasterizer, string layerId, int dpi,
        int threshold, GCodeCommon.RasterMode mode, RasterImageFilterOptions? filter)
    {
        using RasterizedLayer? layer = rasterizer.RenderLayer(layerId, dpi, dpi, MaxPreviewPixels);
        if (layer == null)
            return null;

        if (filter is { } options)
            RasterImageFilter.Apply(layer.Bitmap, options with { Threshold = threshold });

        byte[] levels = RasterFillProcessor.ComputeBurnLevels(layer.Bitmap, mode, threshold,
            RasterFillProcessor.PixelPitchMm(dpi));
        if (Array.TrueForAll(levels, level => level == 0))
            return null;

        return RasterFillProcessor.ToPreviewBitmap(levels,
            new SKImageInfo(layer.Bitmap.Width, layer.Bitmap.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
    }
}
