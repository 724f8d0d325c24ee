namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Conteúdo do clipboard em formatos portáveis (dado puro, sem threads de UI):
/// SVG (LibreOffice/Web), EMF (Word/Office) e PNG de alta resolução com suas dimensões em pixels.
/// </summary>
public sealed record ExternalClipboardContent(
    byte[] SvgBytes,
    byte[] EmfBytes,
    byte[] PngBytes,
    int PngWidth,
    int PngHeight);
