using System.Reactive.Linq;
using Avalonia.Platform.Storage;
using GalvoGarritixDLL;
using Xunit;
using DorleLix.Modules.Galvo.Pages.Connection;
using DorleLix.Modules.Galvo.Pages.Gcode;
using DorleLix.Modules.Shared.Components.CameraExecutionSettings;
using DorleLix.Modules.Shared.Services.Camera;
using DorleLix.Modules.Shared.Services.GCode;
using DorleLix.Modules.Galvo.Services.Machine;
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.Account;
using DorleLix.Modules.Shared.Services.FileDialog;
using DorleLix.Modules.Shared.Services.Machine.Discovery;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Modules.Shared.Utils;
using DorleLix.Tests.Cloud;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using static DorleLix.Tests.Cartesian.CartesianPages;

namespace DorleLix.Tests.GalvoConnection;

/// <summary>The Galvo pages as the app's DI builds them behind the line gate, connected to the
/// backend stand-in that GalvoGarritixDLL starts.</summary>
public static class GalvoPages
{
    public static AccountViewModel SignedOut()
    {
        var api = new ApoloApiClient();
        return new AccountViewModel(new AccountSession(api, new MemoryStore()), api);
    }

    /// <summary>The connection page; its constructor scans at once, as the app's does.</summary>
    public static ConnectionsViewModel ConnectionsPage(ISession session, IFileDialogService files = null, AccountViewModel account = null)
    {
        account ??= SignedOut();
        return new ConnectionsViewModel(session, new ProgressService(), files ?? new FileDialogService(),
            new IConnections[]
            {
                new WiFiDiscoveryService(), new UsbDiscoveryService(),
                new GalvoUsbDiscoveryService(() => account.HasFeature("linha-garritix"), () => Globals.MachineLineOf(MachineType.Galvo)),
            },
            new WindowsGalvoUsbDriverProbe(), account);
    }

    /// <summary>Connects the Due Pulsa from the list and waits for the status poll.</summary>
    public static async Task<ConnectionsViewModel> ConnectedAsync(ISession session, IFileDialogService files = null)
    {
        var page = ConnectionsPage(session, files);
        await Until(() => page.Machines.Count > 0 && !page.IsScanning);
        await page.ConnectCommand.Execute(page.Machines.First(m => m.Model == MachineModel.DuePulsa));
        await Until(() => session.Controller is GalvoController galvo && GalvoMachineStates.IsConnected(galvo.States.CurrentStatus));
        return page;
    }

    /// <summary>The execution page over the same session, as the Galvo window holds it.</summary>
    public static GCodeViewModel ExecutionPage(ISession session, AccountViewModel account = null, IFileDialogService files = null)
    {
        var camera = new CameraService();
        return new GCodeViewModel(session, new ProgressService(), t => new CameraExecutionSettingsViewModel(t, camera, camera),
            new GCodeLayerService(), new GcodeFileDialogService(files ?? new FileDialogService()), account ?? SignedOut());
    }

    /// <summary>The app's data folder (machine file caches, calibration) moved to a fresh folder
    /// until disposed.</summary>
    public static IDisposable FreshAppData()
    {
        var before = Common.CaminhosDiretorios.BaseAppData;
        Common.CaminhosDiretorios.BaseAppData = Directory.CreateTempSubdirectory("galvo-appdata").FullName;
        return System.Reactive.Disposables.Disposable.Create(() => Common.CaminhosDiretorios.BaseAppData = before);
    }

    /// <summary>The file a user picks in each dialog, in order.</summary>
    public sealed class Picks : Queue<string>, IFileDialogService, IZipDialogService
    {
        public Task<IStorageFile> OpenFilePickerAsync(FilePickerOpenOptions options) => Next();
        public Task<IStorageFile> SaveFilePickerAsync(FilePickerSaveOptions options) => Next();
        public Task<IStorageFile> OpenZipPickerAsync() => Next();

        private async Task<IStorageFile> Next()
        {
            var path = Dequeue();
            if (!File.Exists(path)) File.WriteAllText(path, "");
            return await new Avalonia.Controls.Window().StorageProvider.TryGetFileFromPathAsync(path);
        }
    }
}

/// <summary>One backend at a time, and the user's job list, which the execution page's "remove all"
/// empties, shared with no other test.</summary>
[CollectionDefinition(nameof(GalvoApiService), DisableParallelization = true)]
public class GalvoBackendCollection;
