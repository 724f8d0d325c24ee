/*
 * Loads a scanned image of the calibration pattern, finds its marks on a worker task, and puts the
 * result into the view model's scan state. OpenScanImageAsync asks for a file, brings the
 * session's saved pattern in line with the pattern in the fields, and runs LoadScan off the UI
 * thread. It then sets the scale, the bitmap, the gray buffer and the pattern used, rebuilds the
 * mark list and writes a summary. IsDetecting stays true for the whole run and is reset in finally
 * even when loading throws. LoadScan decodes gray pixels, detects marks, and estimates plate
 * alignment only when marks were found.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DorleLix.Modules.Galvo.Calibration;
using DorleLix.Modules.Galvo.Services.Machine;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Pages.Camera.Components;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace DorleLix.Modules.Galvo.Pages.Connection;

public sealed partial class FieldCalibrationViewModel
{
    async Task OpenScanImageAsync()
    {
        string? path = await _files.PickOpenAsync(new FilePickerOpenOptions
        {
            Title = "Abrir scan do gabarito",
            AllowMultiple = false,
            FileTypeFilter = [ImageFileType]
        });
        // A cancelled picker leaves the current scan and session untouched.
        if (string.IsNullOrWhiteSpace(path)) return;
        CalibrationPattern pattern = CurrentPattern;
        pattern.Validate();
        CalibrationPattern gcode = _session.Pattern;
        // The doubles are compared with a 1e-9 tolerance, so only a real change in pitch or radius
        // counts as a different pattern.
        bool patternChanged = gcode.Columns != pattern.Columns || gcode.Rows != pattern.Rows
                              || Math.Abs(gcode.PitchMm - pattern.PitchMm) > 1e-9
                              || Math.Abs(gcode.MarkRadiusMm - pattern.MarkRadiusMm) > 1e-9;
        if (patternChanged)
        {
            // The session is overwritten and saved before detection, while gcode still holds the
            // old pattern for the message built later.
            _session.GridSize = pattern.Columns;
            _session.GridRows = pattern.Rows;
            _session.PitchMm = pattern.PitchMm;
            _session.MarkRadiusMm = pattern.MarkRadiusMm;
            _session.Save(_sessionDirectory);
        }

        IsDetecting = true;
        ScanSummary = "Procurando as marcas...";
        try
        {
            (Bitmap image, ScanDetection? detection, PlateAlignmentResult? alignment, byte[] gray, int width, int height) =
                await Task.Run(() => LoadScan(path!, pattern));
            // The previous bitmap is disposed before ScanBitmap is replaced.
            ScanBitmap?.Dispose();
            // The scale comes from the mark spacing when it can be estimated, otherwise from the
            // DPI, so 300 dpi gives 25.4/300 ≈ 0.0847 mm per pixel. When neither is available, the
            // fixed default is used.
            MmPerPx = EstimateMmPerPx(detection, pattern)
                      ?? (ScannerDpi is double dpi && dpi > 0 ? 25.4 / dpi : 0.042333333333333334);
            ScanWidth = width;
            ScanHeight = height;
            ScanWidthMm = width * MmPerPx;
            ScanHeightMm = height * MmPerPx;
            ScanBitmap = image;
            _detection = detection;
            // Guarda o scan processado e o gabarito com que ele foi medido.
            _scanGray = gray;
            _scanGrayWidth = width;
            _scanGrayHeight = height;
            _scanPattern = pattern;
            _scanMd5 = FieldCalibrationSession.Md5Of(path);
            // Selection, marks and result are cleared before the list is refilled, so marks from
            // an earlier scan never remain.
            SelectMark(null);
            Marks.Clear();
            ClearResult();
            ShowPlateAlignment(detection == null ? null : alignment, detection, null);

            if (detection == null)
            {
                ScanSummary = $"Nenhuma marca do gabarito encontrada. Confira se o scan é deste gabarito " +
                              $"({pattern.Label}) e se a gravação tem contraste.";
                return;
            }

            // The label offset is 1.3 × ring radius with a 4 px minimum, so a 10 px ring gives 13.
            double offset = Math.Max(4, detection.RingRadiusPx * 1.3);
            foreach ((int row, int column, _, _) in pattern.Marks())
            {
                (double x, double y)? measured = detection.Pixels[row, column];
                (double x, double y) at = measured ?? detection.Predicted[row, column];
                Marks.Add(new ScanMarkItem(row, column, at.x, at.y, measured != null, offset));
            }
            int expected = pattern.Rows * pattern.Columns;
            string result = $"{detection.FoundCount} de {expected} marcas encontradas.";
            // The lattice warning is prepended so it appears ahead of the count.
            if (detection.IsLargerThanPattern(pattern.Columns, pattern.Rows))
            {
                result = $"ATENÇÃO: a imagem tem uma rede de {detection.LatticeExtent.X}×{detection.LatticeExtent.Y} " +
                         $"anéis, maior que o gabarito de {pattern.Label} dos campos. Confira as marcas em X e em Y " +
                         $"(e passo/raio) e abra o scan de novo. " + result;
            }
            if (patternChanged)
            {
                result += $" O gabarito dos campos ({pattern.Label}, passo {F(pattern.PitchMm)} mm) é diferente do " +
                          $"último G-code salvo ({gcode.Label}, passo {F(gcode.PitchMm)} mm): a leitura usou o dos campos.";
            }
            if (detection.FoundCount < expected)
                result += " As que faltaram estão em vermelho na posição prevista: arraste cada uma até o centro do anel.";
            if (!detection.OrientationFromMarks)
                result += " Seta/traços de orientação não encontrados: supondo +X à direita e +Y em cima.";
            if (detection.Mirrored)
                result += " Scan espelhado (corrigido automaticamente).";
            ScanSummary = result;
        }
        finally
        {
            IsDetecting = false;
        }
    }

    static (Bitmap image, ScanDetection? detection, PlateAlignmentResult? alignment, byte[] gray, int width, int height) LoadScan(
        string path, CalibrationPattern pattern)
    {
        byte[] gray;
        int width, height;
        using (FileStream stream = File.OpenRead(path))
        {
            // A decode failure throws, and the exception surfaces from the await in
            // OpenScanImageAsync.
            if (!CalibrationPointDetector.TryDecodeGray(stream, out gray, out width, out height))
                throw new InvalidOperationException("Não foi possível abrir a imagem (use PNG, JPG ou BMP).");
        }
        ScanDetection? detection = ScanMarkDetector.Detect(gray, width, height, pattern);
        PlateAlignmentResult? alignment = detection == null
            ? null
            : PlateAlignment.Estimate(gray, width, height, detection, pattern);
        // The display Bitmap is loaded from the file separately from the gray buffer used for
        // detection.
        return (new Bitmap(path), detection, alignment, gray, width, height);
    }
}
