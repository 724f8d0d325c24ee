/*
 * Holds the state of the app's navigation header: the tab list and selection, tab text versus
 * compact layout, the side rail width, and the light/dark theme. The theme starts from the saved
 * user settings, and every switch is written back to them at once. SelectTab maps a tag onto
 * SelectedTabIndex, from which the shown title is derived. Raising TabSelectionChanged is left to
 * callers through OnTabSelectionChanged. The Inkscape command starts the configured executable
 * through the shell.
 */
using Avalonia.Threading;
using Avalonia.VisualTree;
using DorleLix.Modules.Shared.Services;
using IconPacks.Avalonia.Lucide;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using CliWrap;
using CliWrap.Buffered;
using DorleLix.Modules.Shared.ViewModels;
using DorleLix.Modules.Shared.Utils;

namespace DorleLix.Modules.Shared.Components.NavigationHeader;

public class NavigationHeaderViewModel : ViewModelBase
{
    private readonly ObservableAsPropertyHelper<double> _railWidth;
    private readonly ObservableAsPropertyHelper<string> _currentTitle;

    [Reactive] public string Theme { get; set; }
    [Reactive] public ObservableCollection<TabItemModel> Tabs { get; set; }
    [Reactive] public int SelectedTabIndex { get; set; }
    [Reactive] public string SelectedTag { get; private set; }
    [Reactive] public bool ShowTabText { get; set; }
    [Reactive] public bool IsCompactMode { get; set; }
    [Reactive] public bool IsRailExpanded { get; set; }

    public double RailWidth => _railWidth.Value;
    public string CurrentTitle => _currentTitle.Value;

    public ReactiveCommand<Unit, Unit> SwitchThemeCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenInkscapeCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleRailCommand { get; }
        
    public event EventHandler<TabSelectionChangedEventArgs>? TabSelectionChanged;
        
    public NavigationHeaderViewModel()
    {
        Theme = Globals.UserSettings.AppSettings.PreferredTheme;
        Tabs = new ObservableCollection<TabItemModel>();
        SelectedTag = string.Empty;
        ShowTabText = true;
        SwitchThemeCommand = ReactiveCommand.Create(SwitchTheme);
        OpenInkscapeCommand = ReactiveCommand.Create(OpenInkscape);
        ToggleRailCommand = ReactiveCommand.Create(() => { IsRailExpanded = !IsRailExpanded; });
        SelectedTabIndex = 0;

        // The collapsed rail is 92 wide and the expanded rail 240; ToggleRailCommand flips
        // IsRailExpanded and this width follows it.
        _railWidth = this.WhenAnyValue(x => x.IsRailExpanded)
            .Select(expanded => expanded ? 240d : 92d)
            .ToProperty(this, x => x.RailWidth);

        // Recomputed when the index or the Tabs reference changes; adding items to the same
        // collection does not refresh the title by itself.
        _currentTitle = this.WhenAnyValue(x => x.SelectedTabIndex, x => x.Tabs)
            .Select(_ => SelectedTab?.Header ?? string.Empty)
            .ToProperty(this, x => x.CurrentTitle);
    }
        
    /// <summary>
    /// Null for any index outside the list, e.g. -1 or Tabs.Count, so the title falls back to
    /// empty.
    /// </summary>
    private TabItemModel? SelectedTab =>
        SelectedTabIndex >= 0 && SelectedTabIndex < Tabs.Count ? Tabs[SelectedTabIndex] : null;

    /// <summary>Returns the index of the tab with the given tag, or -1 if not found.</summary>
    public int IndexOfTag(string tag) {
        if (string.IsNullOrEmpty(tag))
			return -1;
		for (int i = 0; i < Tabs.Count; i++)
			if (Tabs[i].Tag == tag) return i;
        return -1;
    }
        
    /// <summary>
    /// An empty or null tag reselects the last stored tag; an unknown tag is kept in SelectedTag
    /// but leaves SelectedTabIndex unchanged.
    /// </summary>
    public void SelectTab(string tag) {
        if (!string.IsNullOrEmpty(tag))
            SelectedTag = tag;
			
        var index = IndexOfTag(SelectedTag);
        if (index >= 0) SelectedTabIndex = index;
    }

    /// <summary>
    /// Assumes each tab needs about 145 wide with text: four tabs need 580, so 600 available shows
    /// text and 500 switches to compact mode.
    /// </summary>
    public void UpdateTabLayout(double availableWidth) {
        if (Tabs.Count == 0) {
            ShowTabText = true;
            IsCompactMode = false;
            return;
        }

        double estimatedTabWidth = 145;
        double totalWidthNeeded = Tabs.Count * estimatedTabWidth;
            
        ShowTabText = availableWidth >= totalWidthNeeded;
        IsCompactMode = !ShowTabText;
    }

    /// <summary>
    /// Any value other than "Light" switches to "Light".
    /// </summary>
    private void SwitchTheme() {
        Theme = Theme == "Light" ? "Dark" : "Light";
        Globals.UserSettings.AppSettings.PreferredTheme = Theme;
        SettingsManager.Instance.Save(Globals.UserSettings);            
    }        
        
    /// <summary>
    /// Does nothing if the configured path is not an existing file.
    /// </summary>
    private void OpenInkscape() {
        try
        {
            var path = InkscapeHandler.Singleton.InkscapePath;
            if (!File.Exists(path))
                return;

            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
        }
    }
        
    /// <summary>
    /// Only raises the event; selection state is not changed here.
    /// </summary>
    public void OnTabSelectionChanged(string tag) {
        TabSelectionChanged?.Invoke(this, new TabSelectionChangedEventArgs(tag));
    }
}

/// <summary>
/// One tab: Tag is what IndexOfTag matches, and Header becomes CurrentTitle.
/// </summary>
public class TabItemModel {
    public string Header { get; set; } = string.Empty;
    public string Tag { get; set; } = string.Empty;
    public PackIconLucideKind Icon { get; set; }
}

public class TabSelectionChangedEventArgs(string tag) : EventArgs {
    public string Tag { get; } = tag;
}
