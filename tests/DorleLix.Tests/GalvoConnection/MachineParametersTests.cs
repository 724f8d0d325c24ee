/*
 * Drives the connected machine's settings page against the backend: the fields filled on
 * connecting, a saved power, a picked settings file, a correction table whose calibration geometry
 * differs from the machine's, factory defaults read from a template file and the light offset
 * test. Each step compares the page with what GalvoApiService reports. App data sits in a fresh
 * folder and picked files in a temp folder; disconnecting runs in finally.
 */
using System.Reactive.Linq;
using System.Text;
using Avalonia.Headless.XUnit;
using DorleLix.Modules.Galvo.Calibration;
using DorleLix.Modules.Galvo.Pages.Connection;
using DorleLix.Modules.Shared.Services.Session;
using GalvoGarritixDLL;
using GalvoGarritixDLL.Models;
using Newtonsoft.Json;
using Xunit;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using static DorleLix.Tests.Cartesian.CartesianPages;
using static DorleLix.Tests.GalvoConnection.GalvoPages;

namespace DorleLix.Tests.GalvoConnection;

/// <summary>The parameters of a connected galvo, through its settings page, against the backend.</summary>
[Collection(nameof(GalvoApiService))]
public class MachineParametersTests
{
    /// <summary>
    /// The same backend instance the pages talk to.
    /// </summary>
    private readonly GalvoApiService _backend = GalvoApiService.Instance;

    [AvaloniaFact(Timeout = 60000)]
    public async Task Fills_on_connecting_saves_picks_files_applies_the_cor_rows_restores_defaults_and_runs_the_light_offset_test()
    {
        // Disposing at the end puts the app data folder back.
        using var data = FreshAppData();
        var dir = Directory.CreateTempSubdirectory("galvo-files").FullName;
        var picks = new Picks();
        var page = await ConnectedAsync(new AppSession(), picks);
        var settings = page.MachineSettings;
        try
        {
            // Connecting fills the fields with every section the backend reports.
            var reported = await _backend.GetParameters();
            // One value from each section (controller, general, hatching, SVG conversion) checks
            // that every section reaches the fields.
            Assert.Equal((reported.Controller.Power, reported.General.AreaSizeMm, reported.Hatching.LineSpacing, reported.Svg2GCode.ArcTolerance),
                (settings.Power, settings.AreaSizeMm, settings.LineSpacing, settings.ArcTolerance));

            settings.Power = 42;
            await settings.SaveSettingsCommand.Execute();
            Assert.Equal(42, (await _backend.GetParameters()).Controller.Power);

            picks.Enqueue(Path.Combine(dir, "maquina.json"));
            // Peek gives the path the select command will take; writing "{}" makes it valid JSON
            // rather than the empty file Picks would create.
            File.WriteAllText(picks.Peek(), "{}");
            await settings.SelectSettingsFileCommand.Execute();
            Assert.Equal(Path.Combine(dir, "maquina.json"), await _backend.GetSettingsPath());

            // A table written by the field calibration carries the geometry it was calculated with.
            var cor = Path.Combine(dir, "campo.cor");
            // A header followed by a 65 × 65 table of 8-byte nodes, left zero.
            var bytes = new byte[CorrectionFile.HeaderSize + 65 * 65 * 8];
            Encoding.ASCII.GetBytes("JCZ_COR_2_1").CopyTo(bytes, 0);
            File.WriteAllBytes(cor, bytes);
            // The saved info is tied to this file by its MD5, and its geometry differs from the
            // machine's, so picking it must flag differences.
            new CalibratedCorInfo { CorMd5 = FieldCalibrationSession.Md5Of(cor), Geometry = new MachineGeometry(true, false, false, 1.5, -2, 1, 1) }.Save(cor);
            picks.Enqueue(cor);
            await settings.SelectCorrectionFileCommand.Execute();
            Assert.Equal(cor, await _backend.GetCorrectionFilePath());
            Assert.True(settings.HasCorCalibrationDifferences);
            await settings.ApplyAllCorCalibrationCommand.Execute();
            Assert.False(settings.HasCorCalibrationDifferences);
            var general = (await _backend.GetParameters()).General;
            // Applying writes the table's geometry into the general section: swapped axes and the
            // 1.5 and −2 mark offsets.
            Assert.Equal<(bool?, float?, float?)>((true, 1.5f, -2f), (general.InvertXY, general.MarkOffsetX, general.MarkOffsetY));

            // Restoring loads the model's factory parameters shipped beside the app.
            var template = GalvoMachineFileResolver.ResolveParametersTemplatePath(MachineModel.DuePulsa);
            // The template's folder may not exist beside the test run, so it is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(template)!);
            File.WriteAllText(template, JsonConvert.SerializeObject(new MachineParameters { Controller = new ControllerParameters { Power = 35, MarkSpeed = 900 } }));
            try { await settings.RestoreDefaultSettingsCommand.Execute(); }
            finally { File.Delete(template); }
            // Restoring updates the page's fields and the backend alike.
            Assert.Equal(35, settings.Power);
            Assert.Equal(900, (await _backend.GetParameters()).Controller.MarkSpeed);

            await settings.StartLightOffsetTestCommand.Execute();
            Assert.True(settings.IsLightOffsetTestRunning, settings.ErrorDialog.Message);
            // The backend reads busy while the test runs and idle once it is stopped.
            Assert.Equal(MachineStatus.MachineStatusEnum.Busy, (await _backend.GetMachineStatus()).Status);
            await settings.StopLightOffsetTestCommand.Execute();
            Assert.Equal(MachineStatus.MachineStatusEnum.Idle, (await _backend.GetMachineStatus()).Status);
        }
        finally { await page.DisconnectCommand.Execute(page.Machines[0]); }
    }
}
