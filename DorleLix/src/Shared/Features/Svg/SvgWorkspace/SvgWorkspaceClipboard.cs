using Avalonia;
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Guarda em memória as cópias do último Ctrl+C para serem coladas no Canvas,
/// junto com o transform absoluto de cada elemento no momento da cópia.
///
/// O estado é de processo, de propósito: a instância <see cref="Shared"/> é a
/// mesma para todos os documentos abertos.
/// </summary>
public sealed class SvgWorkspaceClipboard
{
    /// <summary>
    /// Um elemento copiado e o transform absoluto dele no momento da cópia, em mm,
    /// coordenadas do documento.
    /// </summary>
    public sealed record Entry(SvgElement Element, Matrix AbsoluteMatrixMm, string? SourceLayerId);

    private readonly List<Entry> _entries = [];

    public IReadOnlyList<Entry> Entries => _entries;

    public bool HasContent => _entries.Count > 0;

    /// <summary>Limites do conteúdo no momento da cópia, em mm.
    /// <see langword="null"/> se não foram informados.</summary>
    public Rect? ContentBoundsMm { get; private set; }

    /// <summary>Colagens consecutivas desde o último Ctrl+C.</summary>
    public int PasteCount { get; private set; }

    /// <summary>A sequência da área de transferência do sistema no instante da cópia.</summary>
    public uint? ExternalSequenceAtCopy { get; private set; }

    public void SetContent(
        IEnumerable<Entry> entries,
        Rect? contentBoundsMm = null,
        uint? externalSequenceAtCopy = null)
    {
        _entries.Clear();
        // New content replaces the previous copy completely.
        _entries.AddRange(entries);

        ContentBoundsMm = contentBoundsMm;

        // Sequência da área de transferência do sistema no instante da cópia, para
        // que o próximo Ctrl+V verifique se ela mudou desde então.
        ExternalSequenceAtCopy = externalSequenceAtCopy;

        // Cópia nova recomeça a série de colagens.
        PasteCount = 0;
    }

    /// <summary>
    /// This is true only when both sequences are known and differ. If either is null, the internal
    /// copy is treated as current.
    /// </summary>
    public bool IsExternalNewerThan(uint? currentSequence)
        => currentSequence is uint a
        && ExternalSequenceAtCopy is uint b
        && a != b;

    /// <summary>
    /// Pre-increment makes the first paste after a copy return 1, the second 2, and so on.
    /// </summary>
    public int NextPasteIndex() => ++PasteCount;

    /// <summary>
    /// Clearing also resets the bounds, the sequence and the paste count.
    /// </summary>
    public void Clear() => SetContent([], null, null);

    /// <summary>
    /// Instância única do processo.
    /// </summary>
    public static SvgWorkspaceClipboard Shared { get; } = new();
}
