using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// The sidecar written next to a freshly calibrated <c>.cor</c> (<c>&lt;file&gt;.cor.json</c>),
/// so that loading the table recovers how it was generated and what it encodes.
/// Reading it is always optional: a hand-made or older table simply has no sidecar.
/// </summary>
public sealed class CalibratedCorInfo
{
    /// <summary>Name of the sidecar that belongs to a <c>.cor</c> path (<c>foo.cor</c> → <c>foo.cor.json</c>).</summary>
    public const string SidecarSuffix = ".json";

    /// <summary>
    /// Shown by Describe as dd/MM/yyyy HH:mm in the pt-BR culture.
    /// </summary>
    public DateTime GeneratedAt { get; set; }

    public double BitsPerMm { get; set; }

    /// <summary>The machine the table was generated for (<see cref="FieldCalibrationSession.TargetMachine"/>).</summary>
    public string Machine { get; set; } = string.Empty;

    /// <summary>MD5 of the generated .cor file, to match it back to this record after a reload.</summary>
    public string CorMd5 { get; set; } = string.Empty;

    /// <summary>MD5 of the calibration-pattern file that was marked.</summary>
    public string? BaseMd5 { get; set; }

    /// <summary>Pattern base name, for the label in the browser.</summary>
    public string? BaseName { get; set; }

    /// <summary>The grid the error table covers (0 when it was not recorded).</summary>
    public int GridSize { get; set; }

    /// <summary>
    /// Rows of a possibly rectangular grid. null on records without it — the grid is then a square
    /// and <see cref="GridSize"/> describes it.
    /// </summary>
    public int? GridRows { get; set; }

    /// <summary>Grid dimensions such as "34×35", for the browser.</summary>
    [JsonIgnore]
    public string GridLabel => $"{GridSize}×{GridRows ?? GridSize}";

    /// <summary>Grid step from the pattern file (0 when it was not recorded).</summary>
    public double PitchMm { get; set; }

    /// <summary>Half-size of the mark drawn at every grid point, from the pattern file.</summary>
    public double MarkRadiusMm { get; set; }

    /// <summary>Marking conditions of the pattern.</summary>
    public double PowerPercent { get; set; }

    public double SpeedMmPerSecond { get; set; }

    /// <summary>Pattern file name (not a full path).</summary>
    public string? TemplateFileName { get; set; }

    /// <summary>The fit actually shipped: RMS residual and worst absolute residual, in mm.</summary>
    public double MeasuredRmsMm { get; set; }

    public double MeasuredMaxMm { get; set; }

    /// <summary>How many of the captured marks were identified.</summary>
    public int MarksUsed { get; set; }

    /// <summary>Of those, how many were gap-filled (0 when the whole grid was seen).</summary>
    public int MarksFilled { get; set; }

    /// <summary>Worst per-bit directional delta in the shipping table.</summary>
    public int MaxDeltaBits { get; set; }

    /// <summary>Gain of the fit, 1.0 when unchanged.</summary>
    public double Gain { get; set; }

    public bool ExtendedOutsideGrid { get; set; }

    /// <summary>The shipped table carries the scan's perspective mapping.</summary>
    public bool ScanPerspective { get; set; }

    /// <summary>
    /// The shipped table was centered on the measured mark grid before being written — its reference
    /// point sits on the measured plate center rather than on the nominal grid center.
    /// </summary>
    public bool CenteredOnCalibrationPlate { get; set; }

    /// <summary>Production placement: (0,0) on the measured plate center.</summary>
    public bool PlateAligned { get; set; }

    public double? PlateOffsetXMm { get; set; }

    public double? PlateOffsetYMm { get; set; }

    public double? PlateRotationDeg { get; set; }

    /// <summary>
    /// True when the calibration-to-production mapping was applied to the shipped table;
    /// false in records written before this field.
    /// </summary>
    public bool PlateAlignmentApplied { get; set; }

    public double TemplateShiftXMm { get; set; }

    public double TemplateShiftYMm { get; set; }

    /// <summary>MD5 of the scan recorded against this table.</summary>
    public string? ScanMd5 { get; set; }

    /// <summary>
    /// True when <paramref name="baseInfo"/> already records <paramref name="scanMd5"/> (case-insensitive),
    /// i.e. the same picture was already analyzed against this table.
    /// </summary>
    public static bool ScanAlreadyUsed(CalibratedCorInfo? baseInfo, string? scanMd5) =>
        baseInfo?.ScanMd5 is { Length: > 0 } sidecarMd5
        && !string.IsNullOrEmpty(scanMd5)
        && string.Equals(sidecarMd5, scanMd5, StringComparison.OrdinalIgnoreCase);

    /// <summary>Path of the sidecar next to a <c>.cor</c> path.</summary>
    public static string SidecarPathFor(string corPath) => corPath + SidecarSuffix;

    /// <summary>
    /// Overwrites any existing sidecar at corPath + ".json". GridLabel is JsonIgnore'd and is
    /// rebuilt from GridSize and GridRows on read.
    /// </summary>
    public void Save(string corPath)
    {
        File.WriteAllText(
            SidecarPathFor(corPath),
            JsonConvert.SerializeObject(this, Formatting.Indented)
        );
    }

    /// <summary>
    /// Reads the sidecar for a loaded table, keyed by the actual <c>.cor</c> bytes loaded. Callers can seed
    /// either the current table or the original one.
    /// </summary>
    public static CalibratedCorInfo? TryRead(string corPath, string? originalPath = null)
    {
        // Without the .cor there are no bytes to hash, so no sidecar is considered.
        if (!File.Exists(corPath))
            return null;

        // The hash of the loaded bytes is the key. A sidecar whose CorMd5 differs describes some
        // other table and is skipped, even when it sits right next to this file.
        var corMd5 = FieldCalibrationSession.Md5Of(corPath);
        // The current path is tried before the original, and the first sidecar with a matching
        // hash wins. A null originalPath is skipped.
        foreach (var path in new[] { corPath, originalPath })
        {
            if (string.IsNullOrWhiteSpace(path))
                continue;

            var sidecar = SidecarPathFor(path);
            if (!File.Exists(sidecar))
                continue;

            // Only JsonException is swallowed; errors reading the file still reach the caller.
            try
            {
                var candidate = JsonConvert.DeserializeObject<CalibratedCorInfo>(File.ReadAllText(sidecar));
                if (candidate is not null
                    && string.Equals(candidate.CorMd5, corMd5, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
            catch (JsonException)
            {
                // A corrupt sidecar must not block loading the table.
            }
        }

        // No matching sidecar is treated the same as no sidecar.
        return null;
    }

    /// <summary>
    /// Guidance for whoever loads the table, phrased for the Galvo page. The correction numbers are the
    /// page's current ones, compared with the geometry the table was calculated with.
    /// </summary>
    public string Describe(double currentCorrectionX, double currentCorrectionY)
    {
        // A fixed pt-BR culture gives the same date order and decimal comma whatever the UI
        // culture is.
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        var text =
            $".cor gerado pela calibração em {GeneratedAt.ToString("dd/MM/yyyy HH:mm", pt)} " +
            $"(gabarito {GridLabel}, passo {PitchMm.ToString("0.##", pt)} mm; " +
            $"erro medido RMS {MeasuredRmsMm.ToString("0.000", pt)} mm). " +
            $"Marcação: {Geometry.Describe()}.";

        if (PlateAligned)
            text += " Alinhado à placa de produção: o (0,0) cai no centro da placa, então o offset de marcação fica em 0.";

        // The warning goes in front so it is read before the summary. The scale is already baked
        // into the table, so applying a different page scale would correct it twice.
        if (!ScaleMatches(currentCorrectionX, currentCorrectionY))
            text =
                $"ATENÇÃO: a Correção de Escala atual ({currentCorrectionX.ToString("0.####", pt)}/" +
                $"{currentCorrectionY.ToString("0.####", pt)}) " +
                $"não é a do cálculo deste .cor ({Geometry.CorrectionX.ToString("0.####", pt)}/" +
                $"{Geometry.CorrectionY.ToString("0.####", pt)}): a escala já está dentro da tabela, " +
                "então ela seria corrigida duas vezes. " + text;

        return text;
    }

    /// <summary>
    /// Absolute tolerance of 1e-5 per axis. 1.000004 against 1.0 matches; 1.00002 does not.
    /// </summary>
    public bool ScaleMatches(double correctionX, double correctionY) =>
        Math.Abs(correctionX - Geometry.CorrectionX) < 1e-5 &&
        Math.Abs(correctionY - Geometry.CorrectionY) < 1e-5;

    /// <summary>
    /// Records written without a Geometry keep this default after deserialization.
    /// </summary>
    public MachineGeometry Geometry { get; set; } = new(false, false, false, 0, 0, 1, 1);
}
