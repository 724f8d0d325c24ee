/*
 * Connects through the connection page, checks the models listed, the running backend process and
 * the saved last address, then disconnects. It then opens a new page with reconnect-on-open turned
 * on and waits for the galvo controller to return. The user's setting goes back to its earlier
 * value in finally.
 */
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using DorleLix.Modules.Galvo.Services.Machine;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Modules.Shared.Utils;
using GalvoGarritixDLL;
using Xunit;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using static DorleLix.Tests.Cartesian.CartesianPages;
using static DorleLix.Tests.GalvoConnection.GalvoPages;

namespace DorleLix.Tests.GalvoConnection;

/// <summary>
/// Shares the backend collection, which runs without parallelism, as each test starts and stops the
/// one backend process.
/// </summary>
[Collection(nameof(GalvoApiService))]
public class ConnectionTests
{
    [AvaloniaFact(Timeout = 60000)]
    public async Task Lists_the_line_models_connects_disconnects_and_reconnects_on_start()
    {
        var session = new AppSession();
        var page = await ConnectedAsync(session);
        // Without the account feature the internal model stays out of the list.
        Assert.Equal(new[] { MachineModel.DuePulsa, MachineModel.DueUltra }, page.Machines.Select(m => m.Model));
        Assert.True(GalvoApiServer.IsProcessRunning());
        await Until(() => page.MachineStatusTitle == "Operacional");
        Assert.Equal("USB", Globals.UserSettings.ConnectionSettings.UltimoConectadoGalvoAddress);

        await page.DisconnectCommand.Execute(page.Machines[0]);
        Assert.Null(session.Controller);
        // Disconnecting also stops the backend process, not only the session's controller.
        Assert.False(GalvoApiServer.IsProcessRunning());

        var app = Globals.UserSettings.AppSettings;
        var reconnect = app.ReestabelecerConexaoGalvoAoAbrirPrograma;
        app.ReestabelecerConexaoGalvoAoAbrirPrograma = true;
        try
        {
            // The page's constructor scans at once, and with the setting on it reconnects without
            // a command.
            var reopened = ConnectionsPage(session);
            await Until(() => reopened.Machines.Any(m => m.IsConnected && m.Model == MachineModel.DuePulsa));
            Assert.IsType<GalvoController>(session.Controller);
            await reopened.DisconnectCommand.Execute(reopened.Machines[0]);
        }
        finally { app.ReestabelecerConexaoGalvoAoAbrirPrograma = reconnect; }
    }
}
