/*
 * Builds the app's services through App.Initialize and checks them with no camera module present.
 * The Cartesian window must leave out the camera tab, and the calibration and filter pages must
 * open an error dialog with a fixed message when they have no image. Two global start-up settings
 * are turned off while the window is built and restored afterwards.
 */
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using DorleLix.Modules.Cartesian;
using DorleLix.Modules.Shared.Pages.Camera.Components;
using DorleLix.Modules.Shared.Utils;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DorleLix.Tests.Camera;

/// <summary>The camera pages as the app builds them (from App.Services), without the camera's
/// Python module.</summary>
[Collection("Globals")]
public class CameraPagesTests
{
    [AvaloniaFact]
    public async Task Camera_tab_stays_closed_without_the_feature_and_its_pages_report_the_missing_image()
    {
        new App().Initialize();
        var app = Globals.UserSettings.AppSettings;
        var (reconnect, scan) = (app.ReestabelecerConexaoGalvoAoAbrirPrograma, app.BuscarMaquinasAutomaticamenteAoAbrirPrograma);
        // Both start-up settings are cleared so that building the window neither reconnects nor
        // scans for machines. The finally block restores them because Globals are shared with the
        // other tests of the collection.
        app.ReestabelecerConexaoGalvoAoAbrirPrograma = app.BuscarMaquinasAutomaticamenteAoAbrirPrograma = false;
        try
        {
            var window = App.Services.GetRequiredService<CartesianViewModel>();
            Dispatcher.UIThread.RunJobs();
            // IndexOfTag gives a negative index when no tab carries the tag.
            Assert.True(window.NavigationHeader.IndexOfTag("CameraView") < 0);
        }
        finally
        {
            (app.ReestabelecerConexaoGalvoAoAbrirPrograma, app.BuscarMaquinasAutomaticamenteAoAbrirPrograma) = (reconnect, scan);
        }

        var calibration = App.Services.GetRequiredService<CameraCalibrationViewModel>();
        await calibration.DetectPointsCommand.Execute();
        Assert.Equal((true, "Não há imagem da câmera para detectar os pontos."),
            (calibration.PointsErrorDialog.IsOpen, calibration.PointsErrorDialog.Message));

        var filters = App.Services.GetRequiredService<CameraFiltersViewModel>();
        await filters.CaptureImageCommand.Execute();
        Assert.Equal((true, "Não foi possível capturar a imagem. Verifique se há uma câmera selecionada e transmitindo."),
            (filters.ErrorDialog.IsOpen, filters.ErrorDialog.Message));
    }
}
