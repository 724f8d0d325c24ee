using Avalonia;
using DorleLix.Modules.Shared.Features.Svg.SvgFormatter;
using Svg;
using Svg.Transforms;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

public static class SvgTransformCollectionFactory
{
    /// <summary>
    /// Monta a coleção com um ÚNICO transform matrix; a identidade resulta numa
    /// coleção vazia.
    /// </summary>
    public static SvgTransformCollection Build(Matrix matrix)
    {
        var collection = new SvgTransformCollection();

        // Identity gives an empty collection rather than a matrix entry. For example, a
        // translation of 0.0000005 counts as identity. Components are narrowed to float here.
        if (!IsIdentity(matrix))
            collection.Add(new SvgMatrix([
                (float)matrix.M11, (float)matrix.M12, (float)matrix.M21,
                (float)matrix.M22, (float)matrix.M31, (float)matrix.M32,
            ]));

        return collection;
    }

    /// <summary>
    /// Verdadeiro quando a matriz é a identidade, com tolerância de 1e-6 por componente.
    /// </summary>
    public static bool IsIdentity(Matrix matrix) =>
        Math.Abs(matrix.M11 - 1) < 1e-6 &&
        Math.Abs(matrix.M12)     < 1e-6 &&
        Math.Abs(matrix.M21)     < 1e-6 &&
        Math.Abs(matrix.M22 - 1) < 1e-6 &&
        Math.Abs(matrix.M31)     < 1e-6 &&
        Math.Abs(matrix.M32)     < 1e-6;
}
