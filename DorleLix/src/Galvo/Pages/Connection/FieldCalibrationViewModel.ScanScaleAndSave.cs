/*
 * Turns a scanned calibration pattern into a correction file. It finds the scan's physical scale
 * from caliper marks, plate edges, a stored scanner correction or the dpi alone. It measures the
 * piece from the corner marks, fits the production plate and moves marks into grid cells. Before
 * computing, it asks the operator to settle mismatched geometry or base .cor files, then saves and
 * optionally applies the result. State is shared through `_session`, `_detection`, `_plate`,
 * `_scanPattern` and `Marks`. A scale accepted by `CheckedScale` is stored in the session, and
 * `ScannerScaleFor` reuses it later for scans at the same dpi.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorleLix.Modules.Shared.ViewModels;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Reactive;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using DorleLix.Modules.Shared.Components.Dialog;
using ReactiveUI;
using DorleLix.Modules.Galvo.Calibration;

namespace DorleLix.Modules.Galvo.Pages.Connection
{
    public sealed partial class FieldCalibrationViewModel
    {
        /// <summary>
        /// Fits the production plate onto the marks measured in the scan: each mark's nominal
        /// position in the pattern is paired with its measured position, and the plate edges
        /// found in the scan are passed along with the pin side — see <see cref="ProductionPlate.Fit"/>.
        /// </summary>
        private ProductionPlateFit FitProductionPlate(CalibrationPattern pattern, (double X, double Y)?[,] measured, ScanScale scale)
        {
            // Both the plate alignment and the detection must be present. Either one missing
            // throws the same message, so no fit is attempted until the plate edges were found in
            // the scan.
            var alignment = _plate ?? throw new InvalidOperationException("As bordas da placa não foram encontradas no scan (painel \"Grid × placa\").");
            var detection = _detection ?? throw new InvalidOperationException("As bordas da placa não foram encontradas no scan (painel \"Grid × placa\").");

            // Each entry pairs a mark's nominal position from `pattern.Marks()` with its measured
            // position.
            var correspondences = new List<((double X, double Y) Index, (double X, double Y) Spatial)>();
            foreach (var (row, column, x, y) in pattern.Marks())
            {
                // Cells with no measurement are skipped, so `ProductionPlate.Fit` may receive
                // fewer pairs than the pattern has marks.
                if (measured[row, column] is not { } spatial)
                    continue;

                correspondences.Add(((x, y), spatial));
            }

            (double X, double Y) Mm((double X, double Y) p) { var m = detection.ForMeasurement(p); return scale.ToMm(m.X, m.Y); }
            // Edge endpoints pass through the local `Mm` helper: first the detection's measurement
            // transform, then the scan scale. This puts them in the same mm space the scale gives
            // the marks.
            var axes = alignment.Edges
                .Select(e => (e.Axis, From: Mm(e.Start), To: Mm(e.End)))
                .ToList();

            // The pin side comes from the alignment. The fit reports in `PinSideFromNotches`
            // whether it was identified from notches.
            return ProductionPlate.Fit(correspondences, axes, alignment.PinSide);
        }

        /// <summary>
        /// Every non-empty result starts with a space so it can be appended to a longer summary.
        /// The result is empty only when there is no fit and the base was not aligned.
        /// </summary>
        private string PlateSummary(ProductionPlateFit? fit, bool applied, bool baseAligned)
        {
            if (fit is null)
            {
                return baseAligned ? " O .cor da marcação já estava alinhado à placa de produção, e o novo continua alinhado." : string.Empty;
            }

            // `applied` chooses between saying the plate offset was written into the .cor and only
            // reporting the position.
            var text = applied
                ? $" Alinhado à placa de produção: o gabarito estava com o {fit.Describe()}, e isso foi corrigido no .cor. Deixe o offset de marcação em 0 e o ângulo em 0 (o LMW zera os dele ao importar este .cor)."
                : $" Posição em relação à placa de produção (não embutida no .cor): {fit.Describe()}.";

            // When the notches were not identified, the message names the +Y side as the assumed
            // pin side.
            if (!fit.PinSideFromNotches)
            {
                text += $" Os entalhes dos pinos não foram identificados no scan: foi suposto que eles ficam no lado {ProductionPlate.Name(PlateAxisSide.PlusY)}.";
            }

            // Warns only when the measured height is more than 3 mm from `DefaultPlateHeightMm`. A
            // height 3.5 mm away triggers the warning, while one 2 mm away adds nothing.
            if (fit.PlateHeightMm is { } height && Math.Abs(height - DefaultPlateHeightMm) > 3)
            {
                text += $" Atenção: a placa mede {F2(height)} mm entre a borda dos entalhes e a oposta (a de calibração tem {F(DefaultPlateHeightMm)} mm).";
            }

            // Only for an applied fit, and only when either machine mark offset exceeds 0.001 mm
            // in magnitude. With the .cor aligned to the plate, that offset would shift the
            // drawing.
            if (applied && _session.Geometry is { } geometry
                && (Math.Abs(geometry.MarkOffsetXMm) > 0.001 || Math.Abs(geometry.MarkOffsetYMm) > 0.001))
            {
                text += " O offset de marcação desta máquina não é 0: com o .cor alinhado, ele tira o desenho do centro da placa.";
            }

            return text;
        }

        private static string ScaleNote(ScanScale scale)
        {
            // An affine scan scale gets a hint that perspective correction needs all four sides
            // plus a diagonal.
            if (!scale.IsPerspective)
                return " Escala do scan: escala/cisalhamento (para corrigir perspectiva de foto, informe os 4 lados e uma diagonal).";

            var note = $" Escala do scan: com perspectiva; as medidas da peça fecham com {F3(scale.MeasurementResidualMm)} mm.";
            // A residual above 0.3 mm between the perspective fit and the entered measurements
            // suggests a mistyped measurement.
            if (scale.MeasurementResidualMm > 0.3)
                note += " Isso é muito: alguma medida pode ter sido anotada errada.";
            return note;
        }

        /// <summary>
        /// Uses the view model's own `Marks` as the full list of marks.
        /// </summary>
        private int ApplyAssignment(List<ScanMarkItem> usable, GridAssignment.Result assignment, int rows, int cols)
            => ApplyAssignment(Marks, usable, assignment, rows, cols);

        /// <summary>
        /// Writes the fit's cells into the marks. Unusable marks keep their cell while it is
        /// still free; the others get the cells left over and are moved to the position the
        /// fit predicts for that cell. Returns how many usable marks changed cell.
        /// </summary>
        private static int ApplyAssignment(IReadOnlyList<ScanMarkItem> all, List<ScanMarkItem> usable, GridAssignment.Result assignment, int rows, int cols)
        {
            // Cells claimed by usable marks in the fit. `CellOf` is keyed by index into `usable`.
            var matchedCells = new HashSet<(int Row, int Col)>(assignment.CellOf.Values);
            var reassigned = 0;
            // Changes are counted before `AssignCell` runs below, because after that each mark's
            // `Row`/`Col` already equals its new cell.
            for (var i = 0; i < usable.Count; i++)
            {
                var (row, column) = assignment.CellOf[i];
                if (row != usable[i].Row || column != usable[i].Col)
                    reassigned++;
            }

            // Collects the cells nobody claimed in row-major order. For example, a 3×3 grid with 7
            // matched cells leaves 2 free cells.
            var freeCells = new List<(int Row, int Col)>();
            for (var row = 0; row < rows; row++)
                for (var column = 0; column < cols; column++)
                    if (!matchedCells.Contains((row, column)))
                        freeCells.Add((row, column));

            // An unusable mark keeps its current cell if that cell is still free. `Remove` claims
            // the cell, so a second unusable mark on the same cell goes to overflow.
            var unmatched = all.Where(m => !m.IsUsable).ToList();
            var overflow = new List<ScanMarkItem>();
            foreach (var mark in unmatched)
                if (!freeCells.Remove((mark.Row, mark.Col)))
                    overflow.Add(mark);

            // Usable marks take their fitted cells. Their positions are not changed here.
            for (var i = 0; i < usable.Count; i++)
            {
                var (row, column) = assignment.CellOf[i];
                usable[i].AssignCell(row, column);
            }

            // Overflow marks take the leftover cells in row-major order and move to the position
            // predicted for that cell. If there are more overflow marks than free cells, the extra
            // marks keep their old cell and position.
            for (var i = 0; i < overflow.Count && i < freeCells.Count; i++)
            {
                var cell = freeCells[i];
                overflow[i].AssignCell(cell.Row, cell.Col);
                var (predictedX, predictedY) = assignment.Predict(cell.Row, cell.Col);
                overflow[i].PlaceAt(predictedX, predictedY);
            }

            // Only changes among usable marks are counted. Unusable marks that moved are not.
            return reassigned;
        }

        /// <summary>
        /// Resolves which configuration to compute the correction with: the current one when none
        /// was saved with the pattern, the saved one when it equals the current one, otherwise
        /// the operator chooses.
        /// </summary>
        private async Task<MachineGeometry?> ResolveMarkingGeometryAsync()
        {
            // `_context()` is called each time to get the current machine snapshot.
            var context = _context();
            var current = context.Geometry;
            var saved = _session.Geometry;
            // No geometry was stored with the pattern, so the current one is used without asking.
            if (saved is null)
                return current;

            if (saved.SameAs(current))
                return saved;

            // Lists each item that differs, joined with semicolons, for the dialog text.
            var axes = string.Join("; ", current.DifferencesFrom(saved));
            // The label tells the operator whether the current geometry comes from a connected
            // machine or is only the last value known on this PC.
            var currentLabel = context.IsCorrectionConfirmed ? "na máquina agora" : "nesta tela agora (máquina NÃO conectada: é o último valor conhecido neste PC, confira)";
            GeometryMismatchDialog.Message = $"A configuração gravada quando o G-code do gabarito foi salvo é diferente da configuração atual: {axes}.\n\n" +
                                             $"Do gabarito: {saved.Describe()}.\n" +
                                             $"Atual ({currentLabel}): {current.Describe()}.\n\n" +
                                             "O cálculo precisa da configuração que estava valendo quando o gabarito foi MARCADO — com a errada, a correção vai para a região errada do campo. Qual foi?";

            switch (await GeometryMismatchDialog.OpenAsync())
            {
                // "Sim" means the current geometry was used when marking. It replaces the stored
                // one, and the session is saved immediately.
                case PopupDialogResult.Sim:
                    _session.Geometry = current;
                    _session.Save(_sessionDirectory);
                    RefreshBaseCorrectionText();
                    return current;
                // "Nao" keeps the geometry stored with the pattern, without changing the session.
                case PopupDialogResult.Nao:
                    return saved;
                // Any other dialog result cancels. Returning null signals cancellation, and the
                // reason is left in `ResultSummary`.
                default:
                    ResultSummary = "Cálculo cancelado: confirme a configuração da marcação (offset, Inverter XY, espelhos) e calcule de novo.";
                    return null;
            }
        }

        /// <summary>
        /// Which .cor the pattern was marked with, which the correction composes with.
        /// When the machine currently has a different .cor loaded, ask which is the right one.
        /// </summary>
        private async Task<bool> ConfirmBaseCorrectionAsync()
        {
            // The session's base snapshot is compared byte for byte with the machine's current
            // .cor.
            var basePath = _session.BaseCorrectionPath;
            var context = _context();
            var current = context.CurrentCorrectionPath;
            // No question is asked when the machine's .cor is not confirmed, has no path, no file,
            // or is byte-identical to the base.
            if (!context.IsCorrectionConfirmed || string.IsNullOrWhiteSpace(current) || !File.Exists(current)
                || File.ReadAllBytes(current).AsSpan().SequenceEqual(File.ReadAllBytes(basePath)))
            {
                return true;
            }

            BaseMismatchDialog.Message = $"O .cor carregado agora ({Path.GetFileName(current)}) é diferente do que foi guardado quando o G-code do gabarito foi salvo " +
                $"({Path.GetFileName(_session.BaseCorrectionSource ?? basePath)}).\n\n" +
                "A correção é somada ao .cor que estava carregado quando o gabarito foi MARCADO. Qual foi?";

            switch (await BaseMismatchDialog.OpenAsync())
            {
                // "Sim" means the currently loaded .cor was used for marking. It becomes the new
                // base snapshot, with its plate alignment recorded first, and the session is
                // saved.
                case PopupDialogResult.Sim:
                    _session.BasePlateAligned = IsPlateAligned(current, context);
                    _session.SnapshotBaseCorrection(_sessionDirectory, current, DateTime.Now);
                    _session.Save(_sessionDirectory);
                    RefreshBaseCorrectionText();
                    return true;
                // "Nao" keeps the stored base, but only if its field size matches the machine's;
                // otherwise `EnsureSameFieldAsMachine` throws.
                case PopupDialogResult.Nao:
                    EnsureSameFieldAsMachine(basePath, current);
                    return true;
                // Cancelling returns false without changing the session.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Combining .cor files with different bits/mm would change the scale of the whole
        /// field once the generated .cor is loaded, so the marking's .cor must match the machine's.
        /// </summary>
        private static void EnsureSameFieldAsMachine(string basePath, string machinePath)
        {
            // Both files are loaded only to compare their bits/mm.
            var baseBitsPerMm = CorrectionFile.Load(basePath).BitsPerMm;
            var machineBitsPerMm = CorrectionFile.Load(machinePath).BitsPerMm;
            // Values within 1e-6 bits/mm count as equal.
            if (Math.Abs(baseBitsPerMm - machineBitsPerMm) > 1e-6)
            {
                // The field size shown is 65536 / bits per mm. For example, 1000 bits/mm gives a
                // field of about 65.54 mm.
                throw new InvalidOperationException(
                    $"O .cor da marcação ({baseBitsPerMm:0.###} bits/mm, campo de {65536 / baseBitsPerMm:0.##} mm) tem outro tamanho de campo que o carregado na máquina " +
                    $"({machineBitsPerMm:0.###} bits/mm, campo de {65536 / machineBitsPerMm:0.##} mm). O .cor gerado mudaria a escala do campo inteiro ao ser carregado. " +
                    "Carregue na máquina o .cor que estava na marcação, ou refaça a marcação com o .cor atual.");
            }
        }

        /// <summary>
        /// Fills the piece measurements from the corner marks found in the scan, using the
        /// scanner dpi and the physical scale of the scan.
        /// </summary>
        private void MeasureFromScan()
        {
            // The scan must be open, giving `_detection` and `_scanPattern`, and a positive dpi
            // must be entered.
            if (_detection is null)
                throw new InvalidOperationException("Abra o scan antes de medir por ele.");
            var pattern = _scanPattern ?? throw new InvalidOperationException("Abra o scan antes de medir por ele.");
            if (ScannerDpi is not > 0)
                throw new InvalidOperationException("Informe a resolução do scanner (dpi) usada no scan, por exemplo 600.");

            // The corners are the four extreme cells of the grid. `MarkCenter` throws if any of
            // them lacks a usable mark.
            var last = pattern.Rows - 1;
            var lastColumn = pattern.Columns - 1;
            var topLeft = MarkCenter(0, 0);
            var topRight = MarkCenter(0, lastColumn);
            var bottomRight = MarkCenter(last, lastColumn);
            var bottomLeft = MarkCenter(last, 0);

            var (scaleX, scaleY, scaleNote) = ScannerScaleFor(topLeft, topRight, bottomRight, bottomLeft);

            // Nominal mm per pixel; at 600 dpi this is 25.4 / 600 ≈ 0.04233 mm. It is then
            // multiplied per axis by the scanner scale factors.
            var pixelMm = 25.4 / ScannerDpi.Value;
            var measured = MeasureCorners(topLeft, topRight, bottomRight, bottomLeft, pixelMm * scaleX, pixelMm * scaleY);
            // The mean ratio of the four measured sides to the pattern's nominal spans.
            var scanScale = ScaleAgainstTemplate(measured, pattern);

            // A scan more than 5% off the pattern points to a wrong dpi or a resized image, not a
            // machine field error. The message estimates the image's real dpi as dpi × scale; for
            // example, 600 dpi at 50% reads as ~300 dpi.
            if (Math.Abs(scanScale - 1) > 0.05)
            {
                throw new InvalidOperationException(
                    $"A {F(ScannerDpi.Value)} dpi o scan mede {F(measured.TopMm.GetValueOrDefault())} × {F(measured.LeftMm.GetValueOrDefault())} mm, e o gabarito tem " +
                    $"{F(pattern.SpanXMm)} × {F(pattern.SpanYMm)} mm " +
                    $"({F(scanScale * 100)}%). Erro de campo da máquina fica em poucos %: a imagem parece ter ~{F(ScannerDpi.Value * scanScale)} dpi. " +
                    "Confira a resolução do scan e se foi aberta a imagem original (não uma cópia reduzida).");
            }

            // The fields are written only after every check has passed, so a failure leaves the
            // previous measurements untouched.
            TopMm = measured.TopMm;
            RightMm = measured.RightMm;
            BottomMm = measured.BottomMm;
            LeftMm = measured.LeftMm;
            DiagonalTlBrMm = measured.DiagonalTopLeftToBottomRightMm;
            DiagonalTrBlMm = measured.DiagonalTopRightToBottomLeftMm;
            ScanMeasureNote = scaleNote;
        }

        /// <summary>
        /// The physical scale of the scan against its nominal dpi: from the caliper marks
        /// (combined with the plate when its 4 edges were found), else from the plate, else
        /// from the scanner correction saved for the same dpi, else (1, 1).
        /// </summary>
        private (double ScaleX, double ScaleY, string Note) ScannerScaleFor((double X, double Y) tl, (double X, double Y) tr, (double X, double Y) br, (double X, double Y) bl)
        {
            // `MeasureFromScan` has already checked that `ScannerDpi` is positive before calling
            // this.
            var dpi = ScannerDpi!.Value;
            // Plate px/mm per axis. It is `(null, null)` when no plate alignment exists.
            var plate = _plate?.PlateScale(PlateWidthMm, PlateHeightMm) ?? (null, null);
            // The caliper path is taken when either caliper field is positive. After that, both
            // readings and the pattern's caliper targets are required.
            if (CaliperXMm is > 0 || CaliperYMm is > 0)
            {
                var pattern = _scanPattern;
                if (pattern?.CaliperX is not { } caliperX || pattern.CaliperY is not { } caliperY)
                {
                    throw new InvalidOperationException("Este gabarito não tem os traços do paquímetro: apague os dois campos do paquímetro para usar a placa ou o dpi.");
                }

                if (CaliperXMm is not > 0 || CaliperYMm is not > 0)
                {
                    throw new InvalidOperationException("Informe os dois vãos do paquímetro (X e Y), ou apague os dois.");
                }

                foreach (var (span, target, axis) in new[] { (CaliperXMm!.Value, caliperX, "X"), (CaliperYMm!.Value, caliperY, "Y") })
                {
                    // Each reading must be within 5% of its nominal span. For example, 52.6 mm
                    // against a nominal 50 mm is 5.2% off and is refused.
                    if (Math.Abs(span / target.SpanMm - 1) > 0.05)
                    {
                        throw new InvalidOperationException($"O paquímetro em {axis} ({F2(span)} mm) está longe do vão nominal ({F(target.SpanMm)} mm): confira a leitura e se mediu o par certo.");
                    }
                }

                // Either span not found in the scan stops the calculation instead of falling back
                // to the plate.
                if (MeasureCaliperSpan(caliperX, pattern, tl, tr, br, bl, dpi) is not { } spanX
                    || MeasureCaliperSpan(caliperY, pattern, tl, tr, br, bl, dpi) is not { } spanY)
                {
                    throw new InvalidOperationException("Os traços do paquímetro não foram achados no scan. Confira se aparecem nítidos ao lado do centro do gabarito.");
                }

                // The caliper's px/mm is the pixel span divided by the millimetres read.
                var measuredX = spanX / CaliperXMm!.Value;
                var measuredY = spanY / CaliperYMm!.Value;
                var reference = $"régua do paquímetro (X {F2(CaliperXMm!.Value)} mm, Y {F2(CaliperYMm!.Value)} mm)";

                // When the plate gives both axes, `dx` and `dy` keep the relative disagreement
                // before the two are blended. They are reported, and flagged beyond
                // `MaxReferenceDisagreement`.
                if (plate.Item1 is { } plateX && plate.Item2 is { } plateY)
                {
                    var dx = plateX / measuredX - 1;
                    var dy = plateY / measuredY - 1;
                    measuredX = CombineScale(measuredX, CaliperXMm!.Value, plateX, PlateWidthMm);
                    measuredY = CombineScale(measuredY, CaliperYMm!.Value, plateY, PlateHeightMm);
                    reference += $" conferida pela placa ({F(PlateWidthMm)} × {F(PlateHeightMm)} mm: difere {Signed(dx * 100)}% em X e {Signed(dy * 100)}% em Y" +
                        (Math.Abs(dx) > MaxReferenceDisagreement || Math.Abs(dy) > MaxReferenceDisagreement
                            ? " — ATENÇÃO: mais que a tolerância da placa; confira o paquímetro, as medidas da placa e as bordas achadas)"
                            : ")");
                }

                return CheckedScale(measuredX, measuredY, reference, "Confira as leituras do paquímetro.", tl, tr, br, bl, dpi);
            }

            // Second choice: the plate alone, when it gives both axes.
            if (plate.Item1 is { } plateScaleX && plate.Item2 is { } plateScaleY)
            {
                return CheckedScale(plateScaleX, plateScaleY,
                    $"placa ({F(PlateWidthMm)} × {F(PlateHeightMm)} mm)",
                    "Confira a largura e a altura da placa no painel \"Grid × placa\" e se as 4 bordas foram achadas.",
                    tl, tr, br, bl, dpi);
            }

            // Third choice: the stored scanner correction, but only if it was recorded at the same
            // dpi (within 1e-6).
            if (_session.ScannerScaleX is { } sx && _session.ScannerScaleY is { } sy && _session.ScannerScaleDpi is { } sdpi && Math.Abs(sdpi - dpi) < 1e-6)
            {
                return (sx, sy,
                    $"Sem paquímetro nem as 4 bordas da placa: usada a correção do scanner medida antes ({Signed(-(sx - 1) * 100)}% em X, {Signed(-(sy - 1) * 100)}% em Y da imagem, a {F(dpi)} dpi).");
            }

            // Last resort: a scale of (1, 1), taken from the dpi alone.
            return (1, 1,
                $"Sem paquímetro, sem placa no scan e sem correção do scanner guardada: escala só pelo dpi ({F(dpi)}). " +
                "O erro de escala do scanner (às vezes mais de 0,5%) entra no .cor — meça os traços do paquímetro ou escaneie com a placa.");
        }

        internal static double CombineScale(double caliper, double caliperSpanMm, double plate, double plateSizeMm)
        {
            // Inverse-variance weighting, assuming ±0.05 mm on the caliper span and ±0.5 mm on the
            // plate size. A 50 mm caliper gets weight 1,000,000 and a 200 mm plate gets 160,000,
            // so the caliper contributes about 86% of the result.
            var weightCaliper = Math.Pow(caliperSpanMm / 0.05, 2);
            var weightPlate = Math.Pow(plateSizeMm / 0.5, 2);
            return (caliper * weightCaliper + plate * weightPlate) / (weightCaliper + weightPlate);
        }

        /// <summary>
        /// Each side is divided by the nominal span of its axis. A side with no value contributes 0
        /// to the mean.
        /// </summary>
        internal static double ScaleAgainstTemplate(CornerMeasurements measured, CalibrationPattern pattern)
            => (measured.TopMm.GetValueOrDefault() / pattern.SpanXMm + measured.BottomMm.GetValueOrDefault() / pattern.SpanXMm
                + measured.LeftMm.GetValueOrDefault() / pattern.SpanYMm + measured.RightMm.GetValueOrDefault() / pattern.SpanYMm) / 4;

        /// <summary>
        /// The dpi overload uses the same mm-per-pixel value on both axes.
        /// </summary>
        internal static CornerMeasurements MeasureCorners((double X, double Y) topLeft, (double X, double Y) topRight, (double X, double Y) bottomRight, (double X, double Y) bottomLeft, double dpi)
            => MeasureCorners(topLeft, topRight, bottomRight, bottomLeft, 25.4 / dpi, 25.4 / dpi);

        /// <summary>
        /// The argument order is top, right, bottom, left, then the TL–BR and TR–BL diagonals.
        /// `BuildScanScale` builds `CornerMeasurements` in this same order.
        /// </summary>
        internal static CornerMeasurements MeasureCorners((double X, double Y) topLeft, (double X, double Y) topRight, (double X, double Y) bottomRight, (double X, double Y) bottomLeft, double mmPerPxX, double mmPerPxY) => new(
            Distance(topLeft, topRight, mmPerPxX, mmPerPxY),
            Distance(topRight, bottomRight, mmPerPxX, mmPerPxY),
            Distance(bottomLeft, bottomRight, mmPerPxX, mmPerPxY),
            Distance(topLeft, bottomLeft, mmPerPxX, mmPerPxY),
            Distance(topLeft, bottomRight, mmPerPxX, mmPerPxY),
            Distance(topRight, bottomLeft, mmPerPxX, mmPerPxY));

        private ScanScale BuildScanScale((double X, double Y)?[,] pixels)
        {
            // The entered measurements, some of which may be null.
            var measures = new CornerMeasurements(TopMm, RightMm, BottomMm, LeftMm, DiagonalTlBrMm, DiagonalTrBlMm);

            // When none of the six measurements is positive, the scale comes from the dpi alone.
            // If the dpi is missing too, it throws.
            if (!new[] { TopMm, RightMm, BottomMm, LeftMm, DiagonalTlBrMm, DiagonalTrBlMm }.Any(v => v is > 0))
            {
                if (ScannerDpi is > 0)
                    return ScanScale.FromDpi(ScannerDpi.Value);

                throw new InvalidOperationException("Informe as medidas feitas na peça (ou, sem elas, o DPI do scanner).");
            }

            // The corner pixels come from the extreme indices of the measured grid, and all four
            // must be present.
            var last = pixels.GetLength(0) - 1;
            var lastColumn = pixels.GetLength(1) - 1;
            var topLeft = pixels[0, 0];
            var topRight = pixels[0, lastColumn];
            var bottomRight = pixels[last, lastColumn];
            var bottomLeft = pixels[last, 0];
            if (topLeft is null || topRight is null || bottomRight is null || bottomLeft is null)
            {
                throw new InvalidOperationException("As 4 marcas dos cantos precisam estar marcadas no scan para usar as medidas.");
            }

            return ScanScale.Fit(topLeft.Value, topRight.Value, bottomRight.Value, bottomLeft.Value, measures);
        }

        private async Task SaveCorrectionAsync(bool apply)
        {
            // With no computed result, the method returns silently.
            if (_result is null)
                return;

            // Read up front because the result state is cleared later in this method.
            var fromCheck = _resultCenteredOnPlate;

            var context = _context();
            var path = await _files.PickSaveAsync(new FilePickerSaveOptions
            {
                Title = "Salvar arquivo de correção",
                FileTypeChoices = new[] { CorFileType },
                DefaultExtension = "cor",
                SuggestedFileName = $"{context.MachineLabel}-correction-{DateTime.Now:yyyyMMdd-HHmm}.cor".Replace(' ', '-'),
                ShowOverwritePrompt = true
            });
            // A blank path means the save dialog was cancelled, and nothing is written.
            if (string.IsNullOrWhiteSpace(path))
                return;

            // The .cor is written before its companion files, which go next to it.
            await File.WriteAllBytesAsync(path, _result.File.ToBytes());

            // Whether the result is plate-aligned decides the template shift for the next marking.
            var aligned = ResultIsPlateAligned;
            var nextShift = TemplateShiftFor(aligned, _session.Pattern, context.AreaSizeMm);
            // Companion files are written even when the .cor is not applied to the machine.
            await WriteCorCompanionsAsync(path, context, nextShift);
            if (!apply)
                return;

            // The newly loaded .cor becomes the base against which the next pattern is marked.
            await _applyCorrectionFile(path);

            // One timestamp is shared by the template date and the base snapshot.
            var createdAt = DateTime.Now;
            _session.TemplateCreatedAt = createdAt;
            // The session state is updated only after `_applyCorrectionFile` finished, then saved
            // once.
            _session.BasePlateAligned = aligned;
            (_session.TemplateShiftXMm, _session.TemplateShiftYMm) = nextShift;
            _session.SnapshotBaseCorrection(_sessionDirectory, path, createdAt);
            _session.Save(_sessionDirectory);
            RefreshBaseCorrectionText();

            // The overlay survives `ClearResult`, so the verification G-code can still be saved.
            // The summary mentions that option only when an overlay exists.
            var overlay = _resultOverlay;
            ClearResult();
            _resultOverlay = overlay;
            ResultSummary = "Novo .cor carregado na máquina. Marque o gabarito de novo (o G-code salvo ao lado do .cor, \"-gabarito.gcode\") e abra o novo scan para conferir"
                + (overlay is not null ? ", ou salve o G-code de conferência para gravar as cruzes em cima desta placa." : ".");
            // A result that came from the verification flow also updates that flow's summary.
            if (fromCheck)
            {
                CheckComputeSummary = "Novo .cor carregado na máquina. Marque o gabarito de novo (o G-code salvo ao lado do .cor, \"-gabarito.gcode\"), numa placa em branco encaixada nos pinos, e abra a foto aqui para conferir.";
            }
        }

        /// <summary>
        /// False when the result was centered on the plate. Otherwise it is aligned when the plate
        /// fit was applied (`Item2`) or the base .cor already was.
        /// </summary>
        private bool ResultIsPlateAligned
            => !_resultCenteredOnPlate && (_resultPlate.Item2 || _session.BasePlateAligned);
    

        /// <summary>
        /// Centro, na imagem do scan (já no sentido da medida), da marca da linha e coluna dadas.
        /// Os cantos precisam de marca utilizável: sem ela não há como medir a peça.
        /// </summary>
        private (double X, double Y) MarkCenter(int row, int col)
        {
            // The first usable mark in the given cell is used. Marks that are not usable are
            // ignored here.
            var mark = Marks.FirstOrDefault(m => m.Row == row && m.Col == col && m.IsUsable)
                ?? throw new InvalidOperationException($"Falta a marca do canto (linha {row + 1}, coluna {col + 1}) no scan: marque-a antes de medir.");
            // The center is converted into the measurement orientation the corner distances use.
            return _detection!.ForMeasurement((mark.X, mark.Y));
        }

        /// <summary>
        /// Vão entre as duas retas de um par do paquímetro, em pixels do scan; null quando os traços
        /// não foram achados.
        /// </summary>
        private double? MeasureCaliperSpan(CaliperTarget caliper, CalibrationPattern pattern,
            (double X, double Y) tl, (double X, double Y) tr, (double X, double Y) br, (double X, double Y) bl, double dpi)
            => _scanGray is null || _detection is null
                ? null
                : CaliperLineDetector.MeasurePx(_scanGray, _scanGrayWidth, _scanGrayHeight, _detection, pattern, caliper);

        /// <summary>
        /// Turns the px/mm given by a reference (caliper or plate) into the scan's scale against
        /// the nominal dpi. A scanner is off by a few tenths of a percent, so a scale more than
        /// MaxScannerScaleDeviation away from 1 means a wrong reading and is refused with the
        /// hint. An accepted scale is kept for later scans at the same dpi.
        /// </summary>
        private (double ScaleX, double ScaleY, string Note) CheckedScale(double pxPerMmX, double pxPerMmY, string reference, string hint,
            (double X, double Y) tl, (double X, double Y) tr, (double X, double Y) br, (double X, double Y) bl, double dpi)
        {
            // 600 dpi is 23.62 px/mm; a scan that gives 23.55 px/mm is 0.3% small, scale 1.003.
            var nominal = dpi / 25.4;
            var scaleX = nominal / pxPerMmX;
            var scaleY = nominal / pxPerMmY;
            // `MaxScannerScaleDeviation` bounds the deviation on each axis separately. If either
            // axis is off by more, the whole reading is refused.
            if (Math.Abs(scaleX - 1) > MaxScannerScaleDeviation || Math.Abs(scaleY - 1) > MaxScannerScaleDeviation)
            {
                throw new InvalidOperationException(
                    $"Pela {reference} o scan sai {Signed(-(scaleX - 1) * 100)}% em X e {Signed(-(scaleY - 1) * 100)}% em Y de {F(dpi)} dpi, " +
                    $"mais que os {F(MaxScannerScaleDeviation * 100)}% que um scanner erra. {hint}");
            }

            // The accepted scale is stored in the session with its dpi. `ScannerScaleFor`'s third
            // branch reads it for later scans at that dpi.
            _session.ScannerScaleX = scaleX;
            _session.ScannerScaleY = scaleY;
            _session.ScannerScaleDpi = dpi;
            return (scaleX, scaleY,
                $"Escala do scan pela {reference}: {Signed(-(scaleX - 1) * 100)}% em X, {Signed(-(scaleY - 1) * 100)}% em Y da imagem, a {F(dpi)} dpi.");
        }

        /// <summary>
        /// Scales each axis before applying Pythagoras, so different X and Y scales are handled.
        /// For example, a (3, 4) px offset at 1 mm/px is 5 mm.
        /// </summary>
        internal static double Distance((double X, double Y) a, (double X, double Y) b, double mmPerPxX, double mmPerPxY)
            => Math.Sqrt(Math.Pow((b.X - a.X) * mmPerPxX, 2) + Math.Pow((b.Y - a.Y) * mmPerPxY, 2));
}
}
