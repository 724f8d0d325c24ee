/*
 * Builds the application's dependency injection container during Avalonia initialization, exposes
 * it through the static Services property, and then chooses the first window once the framework
 * finishes starting. ConfigureServices registers shared services as singletons and pages, windows
 * and view-model factories as transients, then hands the built provider's session and materials
 * factory to static helpers. On a classic desktop lifetime, startup starts the local API and the
 * update checks, attaches exit handlers that stop the API, flush settings and run a deferred
 * installer, and picks the main window from the saved startup choice as filtered by
 * StartupLineGuard.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using DorleLix.Modules.Shared.Services.Account;
using DorleLix.Modules.Shared.Services.Camera;
using DorleLix.Modules.Shared.Services.FileTransformation;
using DorleLix.Modules.Shared.Services.GCode;
using DorleLix.Modules.Shared.Services.Feedback;
using DorleLix.Modules.Shared.Services.FileDialog;
using DorleLix.Views;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Services.Projects;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Modules.Shared.Services.Updates;
using DorleLix.Modules.Shared.Pages.Camera;
using DorleLix.Modules.Shared.Pages.Camera.Components;
using DorleLix.Modules.Shared.Pages.Materials;
using DorleLix.Modules.Shared.Pages.Projects;
using DorleLix.Modules.Shared.Pages.Plugins;
using DorleLix.Modules.Shared.Pages.Plugins.Recraft;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.Machine.Discovery;
using DorleLix.Modules.Galvo.Services.Machine;
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Components.CameraExecutionSettings;
using DorleLix.Modules.Shared.Components.Feedback;
using DorleLix.Modules.Shared.Components.Updates;
using DorleLix.Modules.Shared.Components.NavigationHeader;
using DorleLix.Modules.Shared.Components.Tutorial;
using DorleLix.Modules.Shared.ViewModels.Tutorial;
using DorleLix.Modules.Shared.Services.Plugins.Recraft;
using DorleLix.Modules.Shared.Services.Plugins.Runtime;
using DorleLix.Modules.Shared.Services.Startup;
using DorleLix.Modules.Shared.Utils;
using Microsoft.Extensions.DependencyInjection;
using DorleLix.Modules.Galvo;
using DorleLix.Modules.Galvo.Pages.Svg;
using DorleLix.Modules.Galvo.Pages.Gcode;
using DorleLix.Modules.Galvo.Pages.Connection;
using DorleLix.Modules.Galvo.Pages.Inkscape;
using DorleLix.Modules.Galvo.Pages.Settings;
using DorleLix.Modules.Galvo.Pages.Engraving3D;
using DorleLix.Modules.Cartesian;
using DorleLix.Modules.Cartesian.Pages.Inkscape;
using DorleLix.Modules.Cartesian.Pages.Gcode.Components;


namespace DorleLix;

public class App : Application
{
    /// <summary>
    /// Assigned only in ConfigureServices; anything that reads it before Initialize has run gets
    /// null despite the non-null annotation.
    /// </summary>
    public static ServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Installer path stored by the updates view model's install-on-exit callback; the last exit
    /// handler runs it when it is set.
    /// </summary>
    private string? _installerOnExit;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Runs inside Initialize, so Services is set before OnFrameworkInitializationCompleted
        // resolves anything from it.
        ConfigureServices();
    }

    private void ConfigureServices()
    {
        var services = new ServiceCollection();
        
        services.AddSingleton<MaterialsManager>();
        services.AddSingleton<ISession, AppSession>();
        services.AddSingleton<ICameraService, CameraService>();
        // Resolves the ICameraService singleton, so both interfaces hand out the same
        // CameraService instance and share its state rather than creating two objects.
        services.AddSingleton<ICameraTrackingService>(sp => sp.GetRequiredService<ICameraService>());
        services.AddSingleton<IProgressService, ProgressService>();
        services.AddSingleton<IFileDialogService, FileDialogService>();
        services.AddSingleton<ISvgFileDialogService, SvgFileDialogService>();
        // Registers a factory: each call builds a new MaterialsViewModel for the given machine
        // type, while the MaterialsManager and file dialog service it receives are the shared
        // singletons.
        services.AddTransient<Func<MachineType, MaterialsViewModel>>(sp => machineType =>
            new MaterialsViewModel(
                machineType,
                sp.GetRequiredService<MaterialsManager>(),
                sp.GetRequiredService<IFileDialogService>()));
        services.AddSingleton<IGcodeFileDialogService, GcodeFileDialogService>();
        services.AddSingleton<IZipDialogService, ZipDialogService>();
        services.AddSingleton<ApoloApiClient>();
        // Built by hand because only the API client comes from the container; the other two
        // constructor arguments are passed as null.
        services.AddSingleton<AccountSession>(sp => new AccountSession(sp.GetRequiredService<ApoloApiClient>(), null, null));
        // Also constructed explicitly, with the shared AccountSession and a null second argument.
        services.AddSingleton<ProjectImportService>(sp => new ProjectImportService(sp.GetRequiredService<AccountSession>(), null));
        services.AddSingleton<Ds5Api>();
        // Singleton, so the Galvo USB feature check and the startup-line decision both read the
        // same account instance.
        services.AddSingleton<AccountViewModel>();
        services.AddSingleton<IFeedbackService, FeedbackFunctionService>();
        services.AddSingleton<IFeedbackContextProvider, AppFeedbackContextProvider>();
        services.AddSingleton<IFeedbackAccount, AccountFeedbackAccount>();
        services.AddSingleton<FeedbackViewModel>();
        services.AddSingleton<UpdateService>();
        // The updates view model takes its collaborators in full: the live settings through a
        // delegate, and the downloaded installer handed to the system now (closing the app) or when
        // the app closes.
        services.AddSingleton(sp => new UpdatesViewModel(
            sp.GetRequiredService<UpdateService>(),
            new UpdateAttemptLog(System.IO.Path.Combine(Common.CaminhosDiretorios.BaseAppData, "update_attempt.json")),
            () => Globals.UserSettings.AppSettings,
            (installer, _) =>
            {
                // Shutdown is skipped when the lifetime is not a classic desktop one, which leaves
                // the app running after the installer starts.
                RunInstaller(installer);
                (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
            },
            (installer, _) => _installerOnExit = installer,
            AppInfo.Version,
            null,
            automaticAllowed: true,
            channelOverride: Environment.GetEnvironmentVariable(UpdateConfig.ChannelVariable)));
        // The settings are read through a delegate on each use, and saving writes the whole
        // Globals.UserSettings object through SettingsManager.
        services.AddSingleton(_ => new TutorialViewModel(
            () => Globals.UserSettings.AppSettings,
            () => SettingsManager.Instance.Save(Globals.UserSettings)));
        services.AddSingleton<RecraftApiClient>();
        services.AddSingleton<PythonPluginHost>();
        services.AddSingleton<RecraftPluginViewModel>();
        services.AddSingleton<PluginsViewModel>();
        // Three IConnections implementations are registered. Resolving IEnumerable<IConnections>
        // yields all three in this order, while resolving a single IConnections yields the last
        // one, the Galvo USB service.
        services.AddSingleton<IConnections, WiFiDiscoveryService>();
        services.AddSingleton<IConnections, UsbDiscoveryService>();
        services.AddSingleton<IConnections>(sp =>
        {
            // Both arguments are delegates, so the feature flag and the machine line are evaluated
            // each time discovery asks, not when the service is built; the AccountViewModel is
            // looked up on each check.
            return new GalvoUsbDiscoveryService(
                () => sp.GetRequiredService<AccountViewModel>().HasFeature("linha-garritix"),
                () => Globals.MachineLineOf(MachineType.Galvo));
        });
        services.AddSingleton<IGalvoUsbDriverProbe, WindowsGalvoUsbDriverProbe>();
        // Every transient registration from here on gives a new instance on each resolve, so each
        // window or page gets its own view model.
        services.AddTransient<GCodeLayerService>();
        services.AddTransient<MainViewModel>();
        services.AddTransient<CartesianViewModel>();
        services.AddTransient<GalvoViewModel>();
        services.AddTransient<CameraViewModel>();
        services.AddTransient<NavigationHeaderViewModel>();
        services.AddTransient<ProjectsViewModel>();
        // Like the materials factory, this builds a new settings view model for each transform,
        // while tracking and camera both resolve to the one CameraService singleton.
        services.AddTransient<Func<IFileTransform, CameraExecutionSettingsViewModel>>(sp => transform =>
        {
            var tracking = sp.GetRequiredService<ICameraTrackingService>();
            var camera = sp.GetRequiredService<ICameraService>();
            return new CameraExecutionSettingsViewModel(transform, tracking, camera);
        });
        services.AddTransient<SvgViewModel>();
        services.AddTransient<GCodeViewModel>();
        services.AddTransient<ConnectionsViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<Modules.Galvo.Pages.Inkscape.InkscapeViewModel>();
        services.AddTransient<Engraving3DViewModel>();
        services.AddTransient<Modules.Cartesian.Pages.Svg.SvgViewModel>();
        services.AddTransient<Modules.Cartesian.Pages.Gcode.GCodeViewModel>();
        services.AddTransient<Modules.Cartesian.Pages.Connection.ConnectionsViewModel>();
        services.AddTransient<Modules.Cartesian.Pages.Settings.SettingsViewModel>();
        services.AddTransient<Modules.Cartesian.Pages.Inkscape.InkscapeViewModel>();
        services.AddTransient<GCodeSelectorViewModel>();
        // Camera settings, calibration and filters are singletons, so every window that resolves
        // them shares one instance and its state.
        services.AddSingleton<CameraSettingsViewModel>();
        services.AddSingleton<CameraCalibrationViewModel>();
        services.AddSingleton<CameraLensCalibrationViewModel>();
        services.AddSingleton<CameraFiltersViewModel>();
        // Windows are transient: each GetRequiredService call at startup creates a fresh window.
        services.AddTransient<CartesianWindow>();
        services.AddTransient<GalvoWindow>();
        
        // Singletons are created on first resolve, not here. The static helpers below need the
        // built provider, so they must stay after this line.
        Services = services.BuildServiceProvider();
        Modules.Shared.Utils.MaterialCatalog.Initialize(
            Services.GetRequiredService<Func<MachineType, MaterialsViewModel>>(),
            Services.GetRequiredService<ISession>());
        // Both helpers receive the same AppSession singleton.
        MachineFeatures.Initialize(Services.GetRequiredService<ISession>());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Other lifetimes get no local API, exit handlers, update checks or main window from this
        // method.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var localApi = Services.GetRequiredService<Ds5Api>();
            localApi.Start();
            // Exit handlers run in the order they are attached, so the local API stops and
            // settings are flushed before any deferred installer is launched.
            desktop.Exit += (_, _) => localApi.Stop();
            desktop.Exit += (_, _) => SettingsAutoSave.Flush();
            // An update chosen to install on exit starts once the app has closed its windows.
            desktop.Exit += (_, _) =>
            {
                if (_installerOnExit is not null)
                    RunInstaller(_installerOnExit);
            };

            // Resolving here constructs the singleton with the delegates configured above,
            // including the callback that writes _installerOnExit.
            Services.GetRequiredService<UpdatesViewModel>().Start();

            var settings = Globals.UserSettings.AppSettings;
            var accountCache = Services.GetRequiredService<DorleLix.Modules.Shared.Components.Account.AccountViewModel>();
            // The guard receives the saved choice, the parsed saved line and the cached account
            // features; a ChoiceScreen result forces the splash screen whatever the saved choice
            // is.
            var startupLine = StartupLineGuard.Decide(
                settings.StartupChoice,
                MachineLines.Parse(settings.StartupLine),
                accountCache.Features);

            // Otherwise the saved choice picks the window. For example, StartupChoice "Galvo" with
            // a non-ChoiceScreen result gives a new GalvoWindow, and any value other than the two
            // known strings falls back to the splash screen.
            desktop.MainWindow = startupLine == StartupLineAction.ChoiceScreen
                ? new SplashScreen()
                : settings.StartupChoice switch
                {
                "Cartesiano" => Services.GetRequiredService<CartesianWindow>(),
                "Galvo" => Services.GetRequiredService<GalvoWindow>(),
                _ => new SplashScreen()
            };
        }
        
        // Called after MainWindow is assigned, and for non-desktop lifetimes as well.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The installer is opened by the system, as a double click would.
    /// </summary>
    private static void RunInstaller(string installer) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installer) { UseShellExecute = true });
}
