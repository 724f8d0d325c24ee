using System.Reactive;
using IconPacks.Avalonia.Lucide;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Components.SettingsNavigation;

/// <summary>
/// Uma seção da navegação lateral da tela de Configurações.
/// </summary>
public class SettingsSection : ReactiveObject
{
    private bool _isSelected;

    public string Title { get; init; } = string.Empty;

    public PackIconLucideKind Icon { get; init; }

    /// <summary>
    /// Restores this section's settings to their defaults, after the page's confirmation.
    /// </summary>
    public ReactiveCommand<Unit, Unit>? RestoreDefaultsCommand { get; init; }

    /// <summary>
    /// Set by the page for the section on screen; its content is shown while it is true.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
}
