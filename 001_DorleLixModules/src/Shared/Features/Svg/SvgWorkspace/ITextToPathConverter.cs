using Avalonia;
using DorleLix.Modules.Shared.Features.Svg.PdfImport;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>Transforma texto vetorial em caminhos editáveis.</summary>
public interface ITextToPathConverter
{
    /// <summary>
    /// Receives the whole document plus the ids of the text elements to convert, and returns
    /// outlines keyed by string.
    /// </summary>
    Task<IReadOnlyDictionary<string, TextOutline>> ConvertAsync(string documentXml, IReadOnlyList<string> textIds);
}
