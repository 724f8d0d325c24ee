namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// Correção de campo do galvo: eixos invertidos + espelhos + offset de marcação +
/// correção de escala. Mapeia mm de mesa para mm do galvo e para o nó da placa
/// (bits centrados em 32768, divididos por 1024), e faz o caminho inverso.
/// </summary>
public sealed record GalvoFieldMapping(
    double BitsPerMm,
    bool InvertXy = false,
    bool FlipX = false,
    bool FlipY = false,
    double MarkOffsetXMm = 0.0,
    double MarkOffsetYMm = 0.0,
    double CorrectionX = 1.0,
    double CorrectionY = 1.0)
{
    private double SignX => FlipX ? -1.0 : 1.0;
    private double SignY => FlipY ? -1.0 : 1.0;

    /// <summary>
    /// Galvo centre in board bits: galvo 0 mm lands here, which is node 32768 / 1024 = 32.
    /// </summary>
    private const double CenterBits = 32768.0;

    /// <summary>
    /// Deslocamento de origem do gabarito de calibração, em mm. <c>ToGalvoMm</c>/<c>ToNode</c>
    /// somam este shift na entrada e <c>NodeToGcode</c> o desconta na saída.
    /// </summary>
    public double TemplateShiftXMm { get; init; }
    public double TemplateShiftYMm { get; init; }

    /// <summary>
    /// Order: template shift, then the optional axis swap, then the mark offset, then the mirror
    /// sign. NodeToGcode undoes these steps in reverse.
    /// </summary>
    public (double X, double Y) ToGalvoMm(double x, double y)
    {
        x += TemplateShiftXMm;
        y += TemplateShiftYMm;
        var (gx, gy) = InvertXy ? (y, x) : (x, y);
        return ((gx + MarkOffsetYMm) * SignX, (gy + MarkOffsetXMm) * SignY);
    }

    /// <summary>Converte mm de mesa no nó da placa; a saída traz o eixo Y primeiro.</summary>
    public (double X, double Y) ToNode(double x, double y)
    {
        var (gx, gy) = ToGalvoMm(x, y);
        // Example: gx = 10 mm, BitsPerMm = 100, CorrectionX = 1 gives 1000 + 32768 = 33768 bits,
        // which is node 33768 / 1024 ≈ 32.98.
        var xBits = gx * BitsPerMm * CorrectionX + CenterBits;
        var yBits = gy * BitsPerMm * CorrectionY + CenterBits;
        return (yBits / 1024.0, xBits / 1024.0);
    }

    /// <summary>
    /// Caminho inverso de <see cref="ToNode"/>: nó da placa de volta para mm de mesa,
    /// desfazendo escala, espelho, offset, inversão e o shift do gabarito.
    /// </summary>
    public (double X, double Y) NodeToGcode(int a, int b)
    {
        // b is the X node and a the Y node, matching the Y-first output of ToNode. Inputs are
        // whole nodes, so a fractional node from ToNode comes back exactly only after rounding.
        var xBits = (b * 1024.0 - CenterBits) / (BitsPerMm * CorrectionX);
        var yBits = (a * 1024.0 - CenterBits) / (BitsPerMm * CorrectionY);
        // Multiplying by ±1 undoes the mirror because the sign is its own inverse. The offset is
        // then removed before the axes are unswapped.
        var gx = xBits * SignX - MarkOffsetYMm;
        var gy = yBits * SignY - MarkOffsetXMm;
        var (x, y) = InvertXy ? (gy, gx) : (gx, gy);
        return (x - TemplateShiftXMm, y - TemplateShiftYMm);
    }

    /// <summary>
    /// Cópia deste mapeamento sem offset de marcação nem shift do gabarito.
    /// </summary>
    public GalvoFieldMapping WithoutOffsets() =>
        this with { MarkOffsetXMm = 0.0, MarkOffsetYMm = 0.0, TemplateShiftXMm = 0.0, TemplateShiftYMm = 0.0 };

    /// <summary>
    /// Converte um erro medido na mesa (mm) no delta em bits de cada eixo, com a mesma
    /// inversão, espelho e correção de escala do mapeamento.
    /// </summary>
    public (double Dx, double Dy) ErrorToTableDelta(double errorXMm, double errorYMm)
    {
        // No centre or offsets here: an error is a difference of two positions, so translations
        // cancel and only swap, mirror and scale apply.
        var dataX = SignX * (InvertXy ? errorYMm : errorXMm);
        var dataY = SignY * (InvertXy ? errorXMm : errorYMm);
        return (dataX * BitsPerMm * CorrectionX, dataY * BitsPerMm * CorrectionY);
    }

    /// <summary>
    /// Monta o mapeamento a partir da configuração da máquina: valores ausentes viram o
    /// padrão, correções de escala ausentes ou ≤ 0 viram 1.
    /// </summary>
    public static GalvoFieldMapping FromMachine(
        double bitsPerMm,
        bool? invertXy,
        bool? flipX,
        bool? flipY,
        double? markOffsetX,
        double? markOffsetY,
        double? correctionX,
        double? correctionY)
    {
        // Written as !(x > 0) so NaN is rejected along with zero and negatives. NodeToGcode
        // divides by this scale.
        if (!(bitsPerMm > 0)) throw new ArgumentOutOfRangeException(nameof(bitsPerMm));
        return new GalvoFieldMapping(
            bitsPerMm,
            invertXy ?? false,
            flipX ?? false,
            flipY ?? false,
            markOffsetX ?? 0.0,
            markOffsetY ?? 0.0,
            correctionX is > 0 ? correctionX.Value : 1.0,
            correctionY is > 0 ? correctionY.Value : 1.0);
    }
}
