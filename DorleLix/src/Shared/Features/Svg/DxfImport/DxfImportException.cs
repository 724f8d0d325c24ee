namespace DorleLix.Modules.Shared.Features.Svg.DxfImport;

/// <summary>
/// Falha esperada da importação de DXF, com o texto para o usuário pronto.
/// </summary>
/// <param name="message">Texto para o usuário.</param>
/// <param name="inner">Causa original.</param>
public sealed class DxfImportException(string message, Exception? inner = null) : Exception(message, inner);
