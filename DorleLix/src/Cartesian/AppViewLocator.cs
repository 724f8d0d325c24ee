/*
 * Maps each known view model to a new view bound to it, so ReactiveUI can show the screen for a
 * given view model.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using ReactiveUI;
using Splat;
using DorleLix.Modules.Cartesian.Pages.Connection;
using DorleLix.Modules.Cartesian.Pages.Gcode;
using DorleLix.Modules.Cartesian.Pages.Inkscape;
using DorleLix.Modules.Shared.Pages.Camera;
using DorleLix.Modules.Shared.Pages.Materials;
using DorleLix.Modules.Shared.Pages.Plugins;
using DorleLix.Modules.Cartesian.Pages.Settings;
using DorleLix.Modules.Cartesian.Pages.Svg;
using DorleLix.Modules.Shared.Pages.Projects;

namespace DorleLix.Modules.Cartesian;

/// <summary>
/// Holds no state, so every call builds a separate view instance.
/// </summary>
public class AppViewLocator : IViewLocator, IEnableLogger
{
    /// <summary>
    /// Matches on the runtime type in arm order, so a subclass gets the first listed base that
    /// fits. The contract argument is never read. Null matches no type pattern and reaches the
    /// discard arm, which throws, as does any unlisted view model.
    /// </summary>
    public IViewFor? ResolveView<T>(T? viewModel, string? contract = null) =>
        viewModel switch
        {
            SvgViewModel context => new SvgView { DataContext = context },
            GCodeViewModel context => new GCodeView { DataContext = context },
            ConnectionsViewModel context => new ConnectionsView { DataContext = context },
            SettingsViewModel context => new SettingsView { DataContext = context },
            InkscapeViewModel context => new InkscapeView { DataContext = context },
            CameraViewModel context => new CameraView { DataContext = context },
            MaterialsViewModel context => new MaterialsView { DataContext = context },
            ProjectsViewModel context => new ProjectsPlaceholderView { DataContext = context },
            PluginsViewModel context => new PluginsView { DataContext = context },
            _ => throw new ArgumentOutOfRangeException(nameof(viewModel))
        };
}
