/*
 * Holds a contour shape template, with its scoring settings and a list of exemplar measurements in
 * millimetres. Derived properties tell whether any exemplars exist, whether the template is a
 * multi-part group, and the first exemplar's dimensions.
 */
using System.Text.Json.Serialization;

namespace DorleLix.Modules.Shared.Services.Conveyor;

public class ObjectShapeTemplate
{
    // a peça pode estar em qualquer escala (maior/menor)
    public bool ScaleInvariant { get; set; }

    // marcação aceita espelhamento
    public bool AllowMirrored { get; set; }

    public int Version { get; set; } = 1;
    public string PartMode { get; set; } = "exemplars";
    public int SampleCount { get; set; } = 64;
    public string Unit { get; set; } = "mm";
    public double ScoreThreshold { get; set; } = 0.80;
    /// <summary>
    /// The default size, form and proportion weights add up to 1.0 (0.15 + 0.55 + 0.30).
    /// </summary>
    public double WeightSize { get; set; } = 0.15;
    public double WeightForm { get; set; } = 0.55;
    public double WeightProportion { get; set; } = 0.30;
    public List<ObjectShapeExemplar> Exemplars { get; set; } = [];
    /// <summary>
    /// False when the list is null or empty.
    /// </summary>
    public bool HasExemplars => Exemplars is { Count: > 0 };
    /// <summary>
    /// Group mode with a single exemplar does not count as a group.
    /// </summary>
    public bool IsGroup => PartMode == "group" && Exemplars is { Count: > 1 };
    /// <summary>
    /// Returns the first exemplar's long and short sides as width and height, or null when no
    /// exemplar exists.
    /// </summary>
    public (double Width, double Height)? FirstMeasurement => Exemplars?.FirstOrDefault() is { } exemplar
        ? (exemplar.LongMm, exemplar.ShortMm)
        : null;
}

public class ObjectShapeExemplar
{
    public List<double> Signature { get; set; } = [];
    public double SignatureMeanMm { get; set; }
    public double LongMm { get; set; }
    public double ShortMm { get; set; }
    public double AreaMm2 { get; set; }
    public double PerimeterMm { get; set; }
    public double Aspect { get; set; }
    public double Extent { get; set; }
    public double Solidity { get; set; }
    public double Circularity { get; set; }
    public double OffsetXMm { get; set; }
    public double OffsetYMm { get; set; }
}
