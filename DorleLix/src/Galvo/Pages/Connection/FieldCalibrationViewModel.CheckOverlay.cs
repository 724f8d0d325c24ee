/*
 * Builds the check-pattern overlay for field calibration and the Portuguese texts that describe
 * it. RealignCheck combines the plate outline with the chosen pattern into a theoretical drawing.
 * It then fits that drawing to the photo, by plate edges when mode index is 0 and otherwise, or as
 * a fallback, by the detected rings, and writes the summary notes. Every path through RealignCheck
 * ends in RefreshCheckOverlay, which turns the stored alignment and drawing into pixel polylines
 * and residual text. Guard shows expected failures of async actions in the error dialog.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using DorleLix.Modules.Galvo.Calibration;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Galvo.Pages.Connection
{
    public sealed partial class FieldCalibrationViewModel
    {
        private static readonly FilePickerFileType GcodeFileType = new FilePickerFileType("G-code")
        {
            Patterns = new[] { "*.gcode" }
        };

        private static readonly FilePickerFileType CorFileType = new FilePickerFileType("Arquivo de correção")
        {
            Patterns = new[] { "*.cor" }
        };

        private static readonly FilePickerFileType ImageFileType = new FilePickerFileType("Imagem do scan")
        {
            Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" }
        };

        /// <summary>As cores de desenho do gabarito (nomes em pt-BR para o combo).</summary>
        public static System.Collections.Generic.IReadOnlyList<(string Label, Color Color)> CheckColors { get; } = new[]
        {
            ("Ciano", Color.FromRgb(6, 182, 212)),
            ("Magenta", Color.FromRgb(217, 70, 239)),
            ("Vermelho", Color.FromRgb(239, 68, 68)),
            ("Amarelo", Color.FromRgb(250, 204, 21)),
            ("Verde", Color.FromRgb(34, 197, 94)),
        };

        /// <summary>Redesenha o que depende do modo de alinhamento e da placa da vez.</summary>
        private void RealignCheck()
        {
            // Both fields are cleared before any early return, so RefreshCheckOverlay blanks the
            // overlay instead of drawing a fit left over from an earlier plate or pattern.
            _checkAlignment = null;
            _theoreticalDrawing = null;
            if (CheckBitmap == null || _plateBorder == null || _checkPattern == null)
            {
                RefreshCheckOverlay();
                return;
            }

            // The drawing is kept in the field for RefreshCheckOverlay and in a local for the size
            // and fit checks below.
            var drawing = _theoreticalDrawing = _plateBorder.WithPattern(_checkPattern);

            TheoreticalDrawingText =
                $"Desenho teórico: contorno {_plateBorder.Name} " +
                $"({F(_plateBorder.WidthMm)} × {F(_plateBorder.HeightMm)} mm) " +
                $"+ gabarito {_checkPattern.Label} com passo de {F(_checkPattern.PitchMm)} mm, gerado no centro da placa.";

            // When _checkEffective is null, no ring was usable, so the summary asks the user to
            // check the pattern and contrast. The alignment stays null, which clears the overlay.
            var d = _checkEffective;
            var notes = new System.Collections.Generic.List<string>();
            if (d == null)
            {
                CheckSummary = "Nenhuma marca do gabarito encontrada na foto. Confira se é este gabarito " +
                               $"({_checkPattern.Label}) e se a gravação tem contraste.";
                RefreshCheckOverlay();
                return;
            }

            // A 5 × 5 pattern with 23 detected rings reads "23 de 25". The found count falls back
            // to 0 when there is no detection result.
            notes.Add($"{_checkDetection?.FoundCount ?? 0} de {_checkPattern.Rows * _checkPattern.Columns} anéis encontrados.");
            // An excluded mark counts only as removed, even if it was also moved, so the two
            // counts never overlap.
            int adjusted = CheckMarks.Count(m => m.IsAdjusted && !m.IsExcluded), removed = CheckMarks.Count(m => m.IsExcluded);
            if (adjusted > 0 || removed > 0)
                notes.Add($"{adjusted} ajustado(s) à mão, {removed} removido(s).");

            if (!TheoreticalDrawing.PatternFits(_checkPattern, drawing.WidthMm, drawing.HeightMm))
                notes.Add($"Atenção: o gabarito {_checkPattern.Label} " +
                          $"({F(_checkPattern.SpanXMm)} × {F(_checkPattern.SpanYMm)} mm entre centros) " +
                          $"não cabe na placa de {F(drawing.WidthMm)} × {F(drawing.HeightMm)} mm.");

            // Mode 0 tries the plate edges first. A null result means not all four edges were
            // seen, and the ??= below falls back to the ring fit. Any other mode goes straight to
            // the ring fit.
            if (CheckAlignModeIndex == 0)
            {
                _checkAlignment = TheoreticalOverlay.AlignByPlate(_checkPlate, drawing);
                if (_checkAlignment == null)
                    notes.Add("As 4 bordas da placa não foram encontradas (ela precisa aparecer inteira, " +
                              "com fundo em volta): o desenho foi encaixado pelos anéis.");
            }

            // The pin side defaults to +Y when no plate was detected or its pin side is unknown.
            _checkAlignment ??= TheoreticalOverlay.AlignByRings(d, _checkPattern, drawing,
                _checkPlate?.PinSide ?? PlateAxisSide.PlusY);
            if (_checkAlignment == null)
            {
                notes.Add("Não deu para encaixar o desenho na foto.");
            }
            else
            {
                notes.Add(_checkAlignment.Mode == CheckAlignMode.Plate
                    ? $"Desenho encaixado pelas bordas da placa ({F(drawing.WidthMm)} × {F(drawing.HeightMm)} mm): " +
                      "o erro abaixo é o do gabarito em relação à placa."
                    : "Desenho encaixado pelos anéis (melhor encaixe): deslocamento, giro e escala do " +
                      "gabarito inteiro somem, só sobra o erro local.");
                // With a plate fit and no known pin side, the note says +Y was assumed. Otherwise
                // a note appears only when the drawing had to be rotated to a side other than +Y.
                if (_checkAlignment.Mode == CheckAlignMode.Plate &&
                    _checkPlate?.PinSide == null)
                    notes.Add("Entalhes dos pinos não identificados: supondo-os no lado +Y (o dos traços).");
                else if (_checkAlignment.PinSide != PlateAxisSide.PlusY)
                    notes.Add($"Entalhes dos pinos no lado {ProductionPlate.Name(_checkAlignment.PinSide)}: " +
                              "o desenho foi girado para casar com eles.");
                if (_checkAlignment.Warning != null)
                    notes.Add($"Atenção: {_checkAlignment.Warning}.");
            }
            if (d.Mirrored) notes.Add("Foto espelhada (corrigido automaticamente).");
            CheckSummary = string.Join(" ", notes);
            RefreshCheckOverlay();
        }

        /// <summary>
        /// This is rebuilt from the three bound properties on every read, so each refresh uses the
        /// current manual offset and rotation.
        /// </summary>
        private CheckAdjust CurrentCheckAdjust => new CheckAdjust(CheckOffsetXMm, CheckOffsetYMm, CheckRotationDeg);

        /// <summary>O desenho é posto na foto pelo alinhamento atual e recebe os furos achados.</summary>
        private void RefreshCheckOverlay()
        {
            // All four inputs are needed. If any is missing, the lines and residual text are
            // emptied rather than left stale.
            if (_checkAlignment == null || _theoreticalDrawing == null || _checkEffective == null ||
                _checkPattern == null)
            {
                CheckOverlayLines = System.Array.Empty<System.Collections.Generic.IReadOnlyList<Point>>();
                CheckResidualText = string.Empty;
                return;
            }

            var adjust = CurrentCheckAdjust;
            // ToPixels yields each line as a sequence of coordinate tuples. Each line becomes an
            // array of Avalonia Points for the view.
            CheckOverlayLines = TheoreticalOverlay
                .ToPixels(_theoreticalDrawing, _checkAlignment, adjust)
                .Select(line => (System.Collections.Generic.IReadOnlyList<Point>)line.Select(p => new Point(p.Item1, p.Item2)).ToArray())
                .ToList();
            CheckResidualText = DescribeResiduals(
                TheoreticalOverlay.Residuals(_theoreticalDrawing, _checkAlignment, adjust, _checkEffective, _checkPattern),
                ToleranceMm);
            FlagCheckOutliers(_checkAlignment, _checkEffective, _checkPattern);
        }

        /// <summary>O resumo do erro: o médio (offset de alinhamento), o RMS (o que desalinha), o maior e
        /// quantos anéis ficaram fora da tolerância.</summary>
        internal static string DescribeResiduals(CheckResiduals residuals, double toleranceMm)
        {
            // No ring matched, so there are no mean or worst values to report, and the text points
            // the user to the alignment instead.
            if (residuals.Rings.Count == 0)
                return "Nenhum anel da foto ficou perto de um anel do desenho: confira o alinhamento.";

            var (mx, my) = residuals.Mean;
            var worst = residuals.Worst;
            // Row and column are zero-based in the data and shifted by one for display. For
            // example, a worst ring at Row 0, Col 2 reads "linha 1, coluna 3".
            string text =
                $"Erro em relação ao desenho ({residuals.Rings.Count} anéis): " +
                $"médio X {Signed(mx)} / Y {Signed(my)} mm; " +
                $"RMS {F3(residuals.Rms)} mm ({F3(residuals.RmsWithoutMean)} mm sem o médio); " +
                $"maior {F3(worst.Length)} mm na linha {worst.Row + 1}, coluna {worst.Col + 1}; " +
                $"{residuals.WithinTolerance(toleranceMm)} dentro da tolerância de {F3(toleranceMm)} mm.";
            // This appended only when some photo rings had no drawing ring within half a pitch.
            if (residuals.Unmatched > 0)
                text += $" {residuals.Unmatched} sem anel do desenho a menos de meio passo.";
            return text;
        }

        /// <summary>
        /// Only these four exception types become an error dialog. Any other exception passes on to
        /// the caller of Guard.
        /// </summary>
        private async System.Threading.Tasks.Task Guard(System.Func<System.Threading.Tasks.Task> action)
        {
            try
            {
                await action();
            }
            catch (System.Exception ex) when (ex is System.InvalidOperationException
                                               or System.ArgumentException
                                               or IOException
                                               or System.IO.InvalidDataException)
            {
                ErrorDialog.Message = ex.Message;
                ErrorDialog.Open();
            }
        }

        /// <summary>
        /// These use pt-BR formatting, so the decimal separator is a comma. F drops trailing zeros,
        /// so 12.5 gives "12,5" and 12.0 gives "12". F3 always shows three places, so 0.0456 gives
        /// "0,046".
        /// </summary>
        private static string F(double v) => v.ToString("0.##", CultureInfo.GetCultureInfo("pt-BR"));
        private static string F3(double v) => v.ToString("0.000", CultureInfo.GetCultureInfo("pt-BR"));
        private static string F2(double v) => v.ToString("0.00", CultureInfo.GetCultureInfo("pt-BR"));
    }
}
