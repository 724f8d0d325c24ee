/*
 * Checks that a layer edit still waiting to be saved is written when the real CartesianWindow
 * closes. The test opens the square document in the window's own view model, sets the first
 * layer's power to 77 with no flush, closes the window and waits for Closed. It then reopens the
 * document's temp folder from disk and looks for that power in the XML.
 */
using Avalonia.Headless.XUnit;
using DorleLix.Modules.Cartesian;
using DorleLix.Modules.Shared.Features.Svg;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Tests.WorkspaceJobs;

[Collection("Globals")]
public class SafeCloseTests : IDisposable
{
    private readonly string _machineType = DorleLix.Modules.Shared.Utils.Globals.CurrentMachineType;

    public void Dispose() => DorleLix.Modules.Shared.Utils.Globals.CurrentMachineType = _machineType;

    /// <summary>A layer edit still waiting for its delayed save is written when the window closes,
    /// and the document's folder reopens with it.</summary>
    [AvaloniaFact(Timeout = 60000)]
    public async Task Closing_the_window_flushes_the_open_documents()
    {
        Shell.Start();
        var window = App.Services.GetRequiredService<CartesianWindow>();
        window.Show();
        var shell = (CartesianViewModel)window.DataContext!;
        var document = await Shell.OpenAsync(Shell.SquareSvg());
        shell.SvgViewModel.SelectedSvg = document;
        bool closed = false;
        // Closing may finish later, so Until polls this flag every 50 ms for up to 20 s.
        window.Closed += (_, _) => closed = true;

        shell.SvgViewModel.LayerManager.Layers[0].LayerParameters.Potency = 77;
        window.Close();
        await Shell.Until(() => closed);

        // Reading the folder back from disk proves the edit was saved, not just held in memory.
        var reopened = UserSvgFiles.ReopenTempFolder(document.BaseTempDirectory, MachineType.Cartesian);
        Assert.Contains("inkscape:power=\"77\"", reopened.Formatter.GetXml());
        await UserSvgFiles.Instance.UnloadAllSvgFiles();
    }
}
