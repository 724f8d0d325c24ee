using DorleLix.Modules.Cartesian.Pages.Connection;
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.Account;
using DorleLix.Modules.Shared.Services.FileDialog;
using DorleLix.Modules.Shared.Services.Machine.Discovery;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Tests.Cloud;
using Xunit;

namespace DorleLix.Tests.Cartesian;

/// <summary>The Cartesian pages as the app's DI builds them, and a wait for what the machine
/// answers.</summary>
public static class CartesianPages
{
    public static ConnectionsViewModel Connections(AppSession session, AccountViewModel account = null)
    {
        var api = new ApoloApiClient();
        account ??= new AccountViewModel(new AccountSession(api, new MemoryStore()), api);
        return new ConnectionsViewModel(session, new ProgressService(), new FileDialogService(), account,
            new IConnections[] { new WiFiDiscoveryService(), new UsbDiscoveryService() });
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
