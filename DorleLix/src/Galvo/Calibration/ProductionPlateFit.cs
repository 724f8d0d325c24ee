namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// The <strong>measured</strong> corrections a calibration scan implies for a system built to
/// the production plate layout.
/// </summary>
/// <remarks>
/// <para>
/// The fit is a rigid proper rotation and a translation, plus the measured plate size.
/// <see cref="Correction"/> is the galvo-side correction for the writer.
/// </para>
/// </remarks>
public sealed record ProductionPlateFit(
    double RotationDeg,
    double OffsetXMm,
    double OffsetYMm,
    double PlateWidthMm,
    double? PlateHeightMm,
    /// <summary>
    /// <c>true</c> when the notches were found on the expected pin side. <c>false</c> is not an
    /// automatic failure while calibration is being grounded, but it must be reported explicitly
    /// rather than silently treated as a positive match.
    /// </summary>
    bool PinSideFromNotches)
{
    /// <summary>Fitted rotation and offset as a plate-frame correction (rotate, then translate
    /// by the measured offset, all in millimeters).</summary>
    public PlateFrameCorrection Correction => new(RotationDeg * Math.PI / 180.0, OffsetXMm, OffsetYMm);

    /// <summary>pt-BR sentence for the applied-correction log line, using the console's own
    /// sign conventions: + is up/right, − is down/left on the calibration console.</summary>
    public string Describe()
    {
        // pt-BR formatting puts a comma as decimal separator in every number below.
        var culture = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        // Only non-negative values get an explicit "+"; negatives carry the "-" from formatting.
        string Mm(double v) => (v >= 0 ? "+" : "") + v.ToString("0.00", culture);
        // Below 0.005° the two-decimal text would read 0,00, so it is reported as no rotation.
        // Positive degrees read as counter-clockwise.
        string rotation = Math.Abs(RotationDeg) < 0.005
            ? "sem giro"
            : "girado " + Math.Abs(RotationDeg).ToString("0.00", culture) + "° " + (RotationDeg > 0 ? "anti-horário" : "horário");
        return $"centro do gabarito em X {Mm(OffsetXMm)} / Y {Mm(OffsetYMm)} mm do (0,0) das cartelas (origem do desenho do gabarito), {rotation}";
    }
}
