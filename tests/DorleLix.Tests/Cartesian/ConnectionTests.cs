using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using DorleLix.Modules.Cartesian.Services.Machine;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Modules.Shared.Utils;
using Xunit;
using static DorleLix.Tests.Cartesian.CartesianPages;

namespace DorleLix.Tests.Cartesian;

[Collection("GrblMachine")]
public class ConnectionTests
{
    [AvaloniaFact]
    public async Task Reconnects_on_start_disconnects_and_finds_the_machine_again_by_wifi_scan()
    {
        using var machine = new GrblStandIn();
        var app = Globals.UserSettings.AppSettings;
        var reconnect = app.ReestabelecerConexaoGalvoAoAbrirPrograma;
        app.ReestabelecerConexaoGalvoAoAbrirPrograma = true;
        var session = new AppSession();
        var page = Connections(session);
        try
        {
            await page.InitializeAsync();
            Assert.IsType<CartesianController>(session.Controller);
            await Until(() => page.MachineStatusTitle == "Operacional");

            await page.DisconnectCommand.Execute(page.Machines[0]);
            Assert.Null(session.Controller);
            Assert.DoesNotContain(page.Machines, m => m.IsConnected);

            page.ScanWifiCommand.Execute().Subscribe();
            await Until(() => page.Machines.Count > 0);
            await page.ConnectCommand.Execute(page.Machines[0]);
            Assert.IsType<CartesianController>(session.Controller);
            Assert.Equal("127.0.0.1", Globals.UserSettings.ConnectionSettings.UltimoConectadoWiFi);
            await page.DisconnectCommand.Execute(page.Machines[0]);
        }
        finally
        {
            app.ReestabelecerConexaoGalvoAoAbrirPrograma = reconnect;
        }
    }
}
