namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>Métodos disponíveis para vetorizar uma imagem.</summary>
public enum ImageTraceMethod
{
    /// <summary>
    /// Only ColorQuantization works on color; the other methods work from brightness or edges.
    /// </summary>
    BrightnessCutoff,
    EdgeDetection,
    Grayscale,
    ColorQuantization
}
