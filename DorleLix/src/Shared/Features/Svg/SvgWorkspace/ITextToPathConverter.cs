using Avalonia;
using DorleLix.Modules.Shared.Features.Svg.PdfImport;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>Transforma texto vetorial em caminhos editáveis.</summary>
/// <remarks>Converte textos de um documento SVG em caminhos.</remarks>
public interface ITextToPathConverter
{
    /// <summary>
    /// Receives the whole document plus the ids of the text elements to convert, and returns
    /// outlines keyed by string.
    ///
    /// Converte, num único processo, os textos dados do documento informado.
    ///
    /// Uma entrada nula no resultado significa que o texto não pôde ser convertido;
    /// o chamador mantém o elemento original e decide como reportar.
    /// </summary>
    /// <param name="documentXml">Documento SVG completo, já com as correções de fonte aplicadas.</param>
    Task<IReadOnlyDictionary<string, TextOutline>> ConvertAsync(string documentXml, IReadOnlyList<string> textIds);
}
