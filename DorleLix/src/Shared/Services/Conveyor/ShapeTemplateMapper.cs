/*
 * Converts shape templates between the persisted model and the model used by the camera library,
 * copying each setting and exemplar field by field. ToBridge only accepts templates that pass
 * IsSupported. FromBridge only requires at least one exemplar and keeps whatever Version it
 * receives. Both directions build new exemplar lists, exemplar objects and signature lists, so the
 * result shares none of these instances with its source.
 */
using System.Collections.Generic;
using System.Linq;
using CameraDLL.Models;

namespace DorleLix.Modules.Shared.Services.Conveyor;

/// <summary>
/// Mapeia o <see cref="ObjectShapeTemplate"/> persistido pelo TelraVik para o
/// <see cref="ShapeTemplate"/> que o Camera.dll consome diretamente, e de volta.
/// Retorna <c>null</c> quando o template não tem nenhum exemplo ou a versão não é suportada.
/// </summary>
public static class ShapeTemplateMapper
{
    /// <summary>
    /// This is the highest template version that ToBridge accepts.
    /// </summary>
    public const int SupportedVersion = 1;

    /// <summary>
    /// Only an upper bound is checked, so versions of 0 or below also pass when exemplars exist.
    /// </summary>
    public static bool IsSupported(ObjectShapeTemplate? template) =>
        template != null && template.HasExemplars && template.Version <= SupportedVersion;

    public static ShapeTemplate? ToBridge(ObjectShapeTemplate? template)
    {
        if (!IsSupported(template))
            return null;

        // The null-forgiving operator relies on IsSupported, which has already rejected null. A
        // null exemplar signature becomes an empty list.
        return new ShapeTemplate
        {
            Version = template!.Version,
            PartMode = template.PartMode,
            SampleCount = template.SampleCount,
            Unit = template.Unit,
            ScaleInvariant = template.ScaleInvariant,
            AllowMirrored = template.AllowMirrored,
            ScoreThreshold = template.ScoreThreshold,
            WeightSize = template.WeightSize,
            WeightForm = template.WeightForm,
            WeightProportion = template.WeightProportion,
            Exemplars = template.Exemplars
                .Select(exemplar => new ShapeExemplar
                {
                    Signature = exemplar.Signature?.ToList() ?? new List<double>(),
                    SignatureMeanMm = exemplar.SignatureMeanMm,
                    LongMm = exemplar.LongMm,
                    ShortMm = exemplar.ShortMm,
                    AreaMm2 = exemplar.AreaMm2,
                    PerimeterMm = exemplar.PerimeterMm,
                    Aspect = exemplar.Aspect,
                    Extent = exemplar.Extent,
                    Solidity = exemplar.Solidity,
                    Circularity = exemplar.Circularity,
                    OffsetXMm = exemplar.OffsetXMm,
                    OffsetYMm = exemplar.OffsetYMm
                })
                .ToList()
        };
    }

    /// <summary>
    /// Converte o template do Camera.dll de volta para o modelo persistido. Devolve
    /// <c>null</c> se o template nativo não tiver amostras.
    /// </summary>
    public static ObjectShapeTemplate? FromBridge(ShapeTemplate? template)
    {
        // The null-conditional read lets one check cover a null template as well as a null or
        // empty exemplar list.
        var exemplars = template?.Exemplars;
        if (exemplars == null || exemplars.Count <= 0)
            return null;

        // Unlike ToBridge, no version check is made here. Null signatures become empty lists, as
        // they do in ToBridge.
        return new ObjectShapeTemplate
        {
            Version = template!.Version,
            PartMode = template.PartMode,
            SampleCount = template.SampleCount,
            Unit = template.Unit,
            ScaleInvariant = template.ScaleInvariant,
            AllowMirrored = template.AllowMirrored,
            ScoreThreshold = template.ScoreThreshold,
            WeightSize = template.WeightSize,
            WeightForm = template.WeightForm,
            WeightProportion = template.WeightProportion,
            Exemplars = template.Exemplars
                .Select(exemplar => new ObjectShapeExemplar
                {
                    Signature = exemplar.Signature?.ToList() ?? new List<double>(),
                    SignatureMeanMm = exemplar.SignatureMeanMm,
                    LongMm = exemplar.LongMm,
                    ShortMm = exemplar.ShortMm,
                    AreaMm2 = exemplar.AreaMm2,
                    PerimeterMm = exemplar.PerimeterMm,
                    Aspect = exemplar.Aspect,
                    Extent = exemplar.Extent,
                    Solidity = exemplar.Solidity,
                    Circularity = exemplar.Circularity,
                    OffsetXMm = exemplar.OffsetXMm,
                    OffsetYMm = exemplar.OffsetYMm
                })
                .ToList()
        };
    }
}
