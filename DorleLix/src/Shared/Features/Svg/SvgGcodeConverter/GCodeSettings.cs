using System.ComponentModel;

namespace DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter
{
    public enum Firmware
    {
        Grbl,
        Smoothie,
        Marlin,
        VigoWork
    }

    /// <summary>
    /// Filtro tonal aplicado à imagem da camada que vai para o G-code.
    /// </summary>
    public enum LayerImageFilter
    {
        /// <summary>
        /// Description holds each filter's display label, kept apart from the member name.
        /// </summary>
        [Description("Original")] Original,
        [Description("Silhueta")] Silhouette,
        [Description("Arte linear")] Outline,
        [Description("Rabisco")] Sketch,
        [Description("Dither ordenado")] Ordered,
        [Description("Negativo")] Negative,
        [Description("Posterizado")] Poster,
    }
}
