/*
 * Picks the page view for a given view model so ReactiveUI can show it, pairing each Galvo page
 * and each shared page with its view and binding the model as DataContext.
 */
namespace DorleLix.Modules.Galvo;

using DorleLix.Modules.Galvo.Pages.Connection;
using DorleLix.Modules.Galvo.Pages.Engraving3D;
using DorleLix.Modules.Galvo.Pages.Gcode;
using DorleLix.Modules.Galvo.Pages.Settings;
using DorleLix.Modules.Galvo.Pages.Svg;
using DorleLix.Modules.Galvo.Pages.Inkscape;
using DorleLix.Modules.Shared.Pages.Camera;
using DorleLix.Modules.Shared.Pages.Materials;
using DorleLix.Modules.Shared.Pages.Projects;
using DorleLix.Modules.Shared.Pages.Plugins;
using ReactiveUI;
using Splat;

/// <summary>
/// Stands in for ReactiveUI's view lookup, with one hard-coded arm per view model type.
/// </summary>
public class AppViewLocator : IViewLocator, IEnableLogger {
    /// <summary>
    /// Switches on the runtime type and builds a new view on every call, ignoring contract.
    /// Projects gets a placeholder view. A null model matches no type pattern and throws
    /// ArgumentOutOfRangeException, as does any unlisted type.
    /// </summary>
    public IViewFor? ResolveView<T>(T viewModel, string? contract = null)
        => viewModel switch {
            SvgViewModel vm => new SvgView() { DataContext = vm },
            GCodeViewModel vm => new GCodeView() { DataContext = vm },
            Engraving3DViewModel vm => new Engraving3DView() { DataContext = vm },
            ConnectionsViewModel vm => new ConnectionsView() { DataContext = vm },
            SettingsViewModel vm => new SettingsView() { DataContext = vm },
            InkscapeViewModel vm => new InkscapeView() { DataContext = vm },
            CameraViewModel vm => new Shared.Pages.Camera.CameraView() { DataContext = vm },
            MaterialsViewModel vm => new Shared.Pages.Materials.MaterialsView() { DataContext = vm },
            ProjectsViewModel vm => new Shared.Pages.Projects.ProjectsPlaceholderView() { DataContext = vm },
            PluginsViewModel vm => new Shared.Pages.Plugins.PluginsView() { DataContext = vm },
            _ => throw new ArgumentOutOfRangeException(nameof(viewModel))
        };
}
