/*
 * Exercises the field calibration view model offline. A picker backed by a queue returns a preset
 * path for each open or save dialog. A grayscale PNG is drawn from the same pattern's strokes and
 * opened as the scan. The first test saves the template, detects 25 marks, excludes one mark and
 * resets it, computes the result, and saves and applies a new correction file. The second test
 * checks that the view zooms to the scan and draws one container per mark.
 */
#nullable enable
using System.Reactive.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DorleLix.Modules.Galvo.Calibration;
using DorleLix.Modules.Galvo.Pages.Connection;
using DorleLix.Modules.Galvo.Pages.Connection.Components;
using SkiaSharp;
using Xunit;

namespace DorleLix.Tests.Galvo;

/// <summary>Job 6: field calibration from a scanned image, offline, through the screen's view model.</summary>
public class FieldCalibrationJobTests
{
    /// <summary>
    /// Both methods dequeue the next path whatever dialog asks for it, so a path must be enqueued
    /// before each command that picks one; an empty queue makes Dequeue throw
    /// InvalidOperationException.
    /// </summary>
    sealed class Picker(Queue<string> paths) : IFieldCalibrationFilePicker
    {
        public Task<string?> PickOpenAsync(FilePickerOpenOptions options) => Task.FromResult<string?>(paths.Dequeue());
        public Task<string?> PickSaveAsync(FilePickerSaveOptions options) => Task.FromResult<string?>(paths.Dequeue());
    }

    /// <summary>
    /// A 720 px image at 8 px per mm covers 90 mm, and 8 px per mm is 25.4 × 8 = 203.2 dpi.
    /// </summary>
    const int Size = 720;
    const double PxPerMm = 8;

    /// <summary>The template's strokes drawn dark on light paper, as a scanner at 203.2 dpi gives them.</summary>
    static void DrawScan(CalibrationPattern pattern, string path)
    {
        using var bitmap = new SKBitmap(Size, Size, SKColorType.Gray8, SKAlphaType.Opaque);
        // The stroke width of 0.25 mm × 8 px per mm gives 2 px lines.
        using (var canvas = new SKCanvas(bitmap))
        using (var paint = new SKPaint { Color = new SKColor(35, 35, 35), StrokeWidth = (float)(0.25 * PxPerMm), IsAntialias = true, Style = SKPaintStyle.Stroke })
        {
            // A light background (225) under dark strokes (35) gives the dark-on-light contrast of
            // a paper scan.
            canvas.Clear(new SKColor(225, 225, 225));
            // The mm coordinates are centred on pixel (360, 360) and Y is flipped because image
            // rows grow downward; for example, the point (15, 15) mm lands at pixel (480, 240).
            foreach (var s in pattern.BuildStrokes())
                for (int k = 1; k < s.Count; k++)
                    canvas.DrawLine((float)(Size / 2.0 + s[k - 1].x * PxPerMm), (float)(Size / 2.0 - s[k - 1].y * PxPerMm),
                                    (float)(Size / 2.0 + s[k].x * PxPerMm), (float)(Size / 2.0 - s[k].y * PxPerMm), paint);
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
    }

    [AvaloniaFact]
    public async Task Template_scan_compute_edit_and_save_the_correction_file()
    {
        var dir = Directory.CreateTempSubdirectory("fieldcal").FullName;
        var baseCor = Path.Combine(dir, "base.cor");
        // The base file is the header followed by 65 × 65 entries of 8 bytes, with an ASCII tag at
        // offset 0 and a double at byte 28; the last assertion compares this file's BitsPerMm with
        // the saved one's.
        var bytes = new byte[CorrectionFile.HeaderSize + 65 * 65 * 8];
        Encoding.ASCII.GetBytes("JCZ_COR_2_1").CopyTo(bytes, 0);
        BitConverter.GetBytes(500d).CopyTo(bytes, 28);
        File.WriteAllBytes(baseCor, bytes);
        var paths = new Queue<string>();
        string? applied = null;
        // The context factory points at the base file, and the apply callback records the path it
        // receives; the grid is set to 5 × 5 marks at a 15 mm pitch.
        var vm = new FieldCalibrationViewModel(new Picker(paths),
            () => new FieldCalibrationContext(baseCor, "Teste", 110, false, false, false, 0, 0, 0, 0),
            p => { applied = p; return Task.CompletedTask; }, Path.Combine(dir, "session"))
        { GridSize = 5, GridRows = 5, PitchMm = 15 };

        paths.Enqueue(Path.Combine(dir, "gabarito.gcode"));
        await vm.SaveTemplateCommand.Execute();
        Assert.True(File.Exists(Path.Combine(dir, "gabarito.gcode")), vm.ErrorDialog.Message);

        // The scan uses the same 5 marks per side, 15 mm pitch and mark radius as the view model,
        // so all 25 marks should be found.
        DrawScan(new CalibrationPattern(5, 15, vm.MarkRadiusMm, 1.0, 5), Path.Combine(dir, "scan.png"));
        paths.Enqueue(Path.Combine(dir, "scan.png"));
        // 25.4 × 8 = 203.2 dpi, which makes the view model's mm scale match the drawing.
        vm.ScannerDpi = 25.4 * PxPerMm;
        await vm.OpenScanCommand.Execute();
        Assert.Equal(25, vm.Marks.Count(m => m.IsFound));

        vm.SelectMark(vm.Marks[0]);
        await vm.ExcludeMarkCommand.Execute();
        Assert.True(vm.Marks[0].IsExcluded);
        await vm.ResetMarkCommand.Execute();
        Assert.False(vm.Marks[0].IsExcluded);

        await vm.ComputeCommand.Execute();
        Assert.True(vm.HasResult, vm.ErrorDialog.Message);
        paths.Enqueue(Path.Combine(dir, "novo.cor"));
        await vm.SaveAndApplyCorrectionCommand.Execute();
        Assert.Equal(Path.Combine(dir, "novo.cor"), applied);
        // The saved file keeps the base file's BitsPerMm.
        Assert.Equal(CorrectionFile.Load(baseCor).BitsPerMm, CorrectionFile.Load(applied!).BitsPerMm);
    }

    [AvaloniaFact]
    public async Task The_screen_fits_an_opened_scan_and_shows_its_marks()
    {
        var dir = Directory.CreateTempSubdirectory("fieldcal").FullName;
        // The queue is filled up front, and Peek reads the path without removing it, so DrawScan
        // writes the very file the picker will return.
        var paths = new Queue<string>([Path.Combine(dir, "scan.png")]);
        var vm = new FieldCalibrationViewModel(new Picker(paths),
            () => new FieldCalibrationContext(Path.Combine(dir, "base.cor"), "Teste", 110, false, false, false, 0, 0, 0, 0),
            _ => Task.CompletedTask, Path.Combine(dir, "session"))
        { GridSize = 5, GridRows = 5, PitchMm = 15, ScannerDpi = 25.4 * PxPerMm };
        // The view looks up the FontUi resource, so it must be present before the view is built.
        Application.Current!.Resources["FontUi"] = FontFamily.Default;   // as App holds it
        var view = new FieldCalibrationView { DataContext = vm };
        new Window { Width = 1400, Height = 900, Content = view }.Show();
        DrawScan(new CalibrationPattern(5, 15, vm.MarkRadiusMm, 1.0, 5), paths.Peek());

        // The timeout makes the command fail after 60 seconds instead of hanging.
        await vm.OpenScanCommand.Execute().Timeout(TimeSpan.FromSeconds(60));
        Dispatcher.UIThread.RunJobs();
        // The 90 mm scan is zoomed to fill the canvas, and each mark is drawn on the marks layer.
        Assert.True(view.ScanCanvas.CurrentZoom > 3, $"zoom {view.ScanCanvas.CurrentZoom}");
        // 25 realized containers is one for each mark of the 5 × 5 grid.
        Assert.Equal(25, view.MarksLayer.GetRealizedContainers().Count());
    }
}
