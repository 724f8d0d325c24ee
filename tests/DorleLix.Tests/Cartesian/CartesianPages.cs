using Avalonia.Platform.Storage;
using DorleLix.Modules.Cartesian.Pages.Connection;
using DorleLix.Modules.Cartesian.Pages.Gcode;
using DorleLix.Modules.Cartesian.Pages.Gcode.Components;
using DorleLix.Modules.Shared.Components.CameraExecutionSettings;
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.Account;
using DorleLix.Modules.Shared.Services.Camera;
using DorleLix.Modules.Shared.Services.FileDialog;
using DorleLix.Modules.Shared.Services.GCode;
using DorleLix.Modules.Shared.Services.Machine.Discovery;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Tests.Cloud;
using Xunit;

namespace DorleLix.Tests.Cartesian;

/// <summary>The Cartesian pages as the app's DI builds them, and a wait for what the machine
/// answers.</summary>
public static class CartesianPages
{
    public static ConnectionsViewModel Connections(AppSession session, AccountViewModel account = null, IFileDialogService files = null)
    {
        var api = new ApoloApiClient();
        account ??= new AccountViewModel(new AccountSession(api, new MemoryStore()), api);
        return new ConnectionsViewModel(session, new ProgressService(), files ?? new FileDialogService(), account,
            new IConnections[] { new WiFiDiscoveryService(), new UsbDiscoveryService() });
    }

    /// <summary>The execution page over the same session.</summary>
    public static GCodeViewModel Execution(AppSession session)
    {
        var camera = new CameraService();
        return new GCodeViewModel(session, new ProgressService(), t => new CameraExecutionSettingsViewModel(t, camera, camera),
            new GCodeSelectorViewModel(session), new GCodeLayerService(), new GcodeFileDialogService(new FileDialogService()));
    }

    /// <summary>Opens the page as the app does with "reconnect on start" set, which connects the
    /// last machine; the setting is restored afterwards.</summary>
    public static async Task ReconnectOnStartAsync(ConnectionsViewModel page)
    {
        var app = DorleLix.Modules.Shared.Utils.Globals.UserSettings.AppSettings;
        var reconnect = app.ReestabelecerConexaoGalvoAoAbrirPrograma;
        app.ReestabelecerConexaoGalvoAoAbrirPrograma = true;
        try { await page.InitializeAsync(); }
        finally { app.ReestabelecerConexaoGalvoAoAbrirPrograma = reconnect; }
    }

    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "the machine did not answer in time");
            await Task.Delay(50);
        }
    }
}

/// <summary>File pickers that answer with one local file, as the user would pick it (Avalonia's own
/// file type for local paths, which user code may not implement).</summary>
public sealed class PickedFile(string path) : IFileDialogService
{
    public Task<IStorageFile> OpenFilePickerAsync(FilePickerOpenOptions options) => Task.FromResult(Local());
    public Task<IStorageFile> SaveFilePickerAsync(FilePickerSaveOptions options) => Task.FromResult(Local());

    private IStorageFile Local() => (IStorageFile)Activator.CreateInstance(
        typeof(IStorageFile).Assembly.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile")!,
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
        null, new object[] { new FileInfo(path) }, null);
}
