#nullable enable
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Shared.Features.Svg;

/// <summary>
/// Área da mesa por tipo de máquina, em mm (a fonte de verdade é <c>GalvoWorkArea</c> /
/// <c>CartesianWorkArea</c>).
/// </summary>
public static class SvgCanvasArea
{
    /// <summary>Mesa da Galvo (200×200 mm).</summary>
    public const double GalvoWidthMm = 200;
    public const double GalvoHeightMm = 200;

    /// <summary>
    /// Mesa da Cartesiana (600×400 mm).
    /// </summary>
    public const double CartesianWidthMm = 600;
    /// <summary>
    /// GetAreaMm does not read these constants. It returns the work-area instances' sizes, and any
    /// type other than Galvo gets the Cartesian area.
    /// </summary>
    public const double CartesianHeightMm = 400;

    /// <summary>
    /// Quantos lados deste tamanho cabem no MUNDO, contando este aqui.
    /// </summary>
    public const double OutsideAreaMarginRatio = 2;

    /// <summary>
    /// Mesa do tipo — a área onde a máquina executa de verdade.
    /// </summary>
    public static (double W, double H) GetAreaMm(MachineType machineType) =>
        (machineType == MachineType.Galvo
            ? (GalvoWorkArea.Instance.WidthMm, GalvoWorkArea.Instance.HeightMm)
            : (CartesianWorkArea.Instance.WidthMm, CartesianWorkArea.Instance.HeightMm));
}
