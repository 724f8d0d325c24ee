using DorleLix.Modules.Cartesian;
using DorleLix.Modules.Cartesian.Pages.Gcode;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Services.FileDialog;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Tests.WorkspaceJobs;

/// <summary>The Cartesian window's view model as App's services build it, with the G-code file
/// dialog answered from the test, and an SVG document made for it.</summary>
public static class Shell
{
    /// <summary>App's services and resources, with no machine search or reconnection at a window's
    /// start.</summary>
    public static void Start()
    {
        HeadlessApp.LoadAppResources();
        var appSettings = DorleLix.Modules.Shared.Utils.Globals.UserSettings.AppSettings;
        appSettings.ReestabelecerConexaoGalvoAoAbrirPrograma = false;
        appSettings.BuscarMaquinasAutomaticamenteAoAbrirPrograma = false;
    }

    public static CartesianViewModel Cartesian(IGcodeFileDialogService gcodeDialog = null)
    {
        Start();
        if (gcodeDialog is null)
            return App.Services.GetRequiredService<CartesianViewModel>();
        var gcode = ActivatorUtilities.CreateInstance<GCodeViewModel>(App.Services, gcodeDialog);
        return ActivatorUtilities.CreateInstance<CartesianViewModel>(App.Services, gcode);
    }

    /// <summary>A 10 mm square at (10, 10) mm on a cut layer at 50% power and speed 20.</summary>
    public static string SquareSvg()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("job").FullName, "Quadrado.svg");
        File.WriteAllText(path, """
            <svg xmlns="http://www.w3.org/2000/svg" xmlns:inkscape="http://www.inkscape.org/namespaces/inkscape"
                 width="100mm" height="100mm" viewBox="0 0 100 100">
              <g id="layer1" inkscape:groupmode="layer" inkscape:label="Camada 1" inkscape:engrave="0"
                 inkscape:power="50" inkscape:feed="20" inkscape:passes="1">
                <rect x="10" y="10" width="10" height="10" style="fill:none;stroke:#000000;stroke-width:0.1"/>
              </g>
            </svg>
            """);
        return path;
    }

    public static Task<SvgModuleFacade> OpenAsync(string path) =>
        UserSvgFiles.Instance.LoadSvgFileAsync(path, MachineType.Cartesian);

    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "the job did not finish in time");
            await Task.Delay(50);
        }
    }
}
