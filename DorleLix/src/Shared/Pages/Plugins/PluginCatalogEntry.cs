using DorleLix.Modules.Shared.Services.Plugins.Runtime;
using IconPacks.Avalonia.Lucide;

namespace DorleLix.Modules.Shared.Pages.Plugins;

// Descritor de um plugin visível na home "Meus plugins".
public class PluginCatalogEntry
{
    // Identificador estável
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    public required PackIconLucideKind Icon { get; init; }
    // Cor hexadecimal #RRGGBB usada no recorte do ícone
    public required string AccentColor { get; init; }
    // View-model da página
    public required object Pagina { get; init; }
    /// <summary>
    /// Optional; when not set it takes the enum's default value.
    /// </summary>
    public PluginOrigem Origem { get; init; }
    /// <summary>
    /// Derived from Origem on every read, so it always agrees with it.
    /// </summary>
    public bool EhDeDesenvolvimento => Origem == PluginOrigem.Desenvolvimento;
    /// <summary>
    /// Stays empty when the plugin declares no version.
    /// </summary>
    public string Versao { get; init; } = string.Empty;
    // Plugin exclusivo para quem tem conta
    public bool SomenteDralaRo { get; init; }
    // Disponível para a conta atual? Os não exclusivos sempre aparecem; os exclusivos, apenas com a conta
    public bool EstaDisponivelPara(bool dralaRo) => !SomenteDralaRo || dralaRo;
}
