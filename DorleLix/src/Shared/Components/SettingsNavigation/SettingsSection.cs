using System.Reactive;
using IconPacks.Avalonia.Lucide;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Components.SettingsNavigation;

/// <summary>
/// One entry of the settings page's side list: its title and icon, the command that restores the
/// section's factory values, and whether it is the entry shown.
/// </summary>
public sealed class SettingsSection : ReactiveObject
{
    private bool _isSelected;

    public required string Title { get; init; }

    public required PackIconLucideKind Icon { get; init; }

    public required ReactiveCommand<Unit, Unit> RestoreDefaultsCommand { get; init; }

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
}
