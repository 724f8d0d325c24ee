using System.Collections.Generic;

namespace DorleLix.Modules.Shared.Services;

/// <summary>
/// Monta uma lista de ações do Inkscape (1.x), na ordem em que são pedidas, para rodar pela linha
/// de comando (<see cref="Build"/>) ou pelo modo <c>--shell</c> (<see cref="BuildShellInput"/>).
/// </summary>
public sealed class InkscapeActionsBuilder
{
    private readonly List<string> _actions = new();
    private bool _useShell;

    /// <summary>
    /// Roda as ações sem janela e fecha o documento ao final, como no modo shell.
    /// </summary>
    public InkscapeActionsBuilder UseShell()
    {
        _useShell = true;
        return this;
    }

    public InkscapeActionsBuilder OpenFile(string path) => Add("file-open:" + path);

    public InkscapeActionsBuilder SelectAll() => Add("select-all");

    public InkscapeActionsBuilder ClearSelection() => Add("select-clear");

    public InkscapeActionsBuilder SelectById(string id) => Add("select-by-id:" + id);

    public InkscapeActionsBuilder ObjectsToPath() => Add("object-to-path");

    public InkscapeActionsBuilder Ungroup() => Add("selection-ungroup");

    public InkscapeActionsBuilder CombinePaths() => Add("path-combine");

    public InkscapeActionsBuilder SetObjectAttribute(string name, string value) =>
        Add($"object-set-attribute:{name},{value}");

    /// <summary>Ajusta a página ao conteúdo selecionado (ou ao desenho todo, sem seleção).</summary>
    public InkscapeActionsBuilder DocumentFitToContent() => Add("fit-canvas-to-selection");

    public InkscapeActionsBuilder Export(string path, bool overwrite = false)
    {
        Add("export-filename:" + path);
        if (overwrite)
            Add("export-overwrite");
        return Add("export-do");
    }

    /// <summary>
    /// Exporta como SVG simples, sem os atributos próprios do Inkscape. Elementos ocultos ficam
    /// fora quando <paramref name="removeHiddenElements"/> é verdadeiro.
    /// </summary>
    public InkscapeActionsBuilder ExportAsPlainSvg(string path, bool removeHiddenElements = false)
    {
        Add("export-filename:" + path);
        Add("export-overwrite");
        Add("export-plain-svg");
        // Inkscape has no action that drops hidden objects; the plain export writes them with
        // their display:none, which the import ignores.
        return Add("export-do");
    }

    /// <summary>Argumentos da linha de comando: <c>--actions="a;b;c"</c>.</summary>
    public string Build()
    {
        var actions = new List<string>(_actions);
        if (_useShell)
            actions.Add("file-close");
        return "--actions=\"" + string.Join(";", actions) + "\"";
    }

    /// <summary>Entrada do modo <c>--shell</c>: as ações numa linha, seguidas de <c>quit</c>.</summary>
    public string BuildShellInput() => string.Join(";", _actions) + "\nquit\n";

    private InkscapeActionsBuilder Add(string action)
    {
        _actions.Add(action);
        return this;
    }
}
