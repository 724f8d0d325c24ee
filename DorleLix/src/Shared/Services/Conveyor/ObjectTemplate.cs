using System.Text.Json.Serialization;

namespace DorleLix.Modules.Shared.Services.Conveyor;

public class ObjectTemplate {
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Stored as the enum name, so renaming a TemplateSizeMode member breaks templates already
    /// saved.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TemplateSizeMode SizeMode { get; set; }
    public float TargetWidthMm { get; set; }
    public float TargetHeightMm { get; set; }
    public float MinWidthMm { get; set; }
    public float MaxWidthMm { get; set; }
    public float MinHeightMm { get; set; }
    public float MaxHeightMm { get; set; }
    public float SimilarityThreshold { get; set; } = 0.80f;

    // Forma do contorno a validar, ex.: "none" ou "custom".
    public string ExpectedShape { get; set; } = "none";

    public float ShapeMatchThreshold { get; set; } = 0.75f;

    // Parâmetros do Hough Circle específicos deste objeto.
    public int? HoughCircleSensitivity { get; set; }   // Hough Accumulator threshold (param2)
    public double? HoughDp { get; set; }                // Inverse accumulator resolution (dp)
    public int? HoughMinDist { get; set; }              // Minimum distance between detected circles (px)
    public int? HoughParam1 { get; set; }               // Canny upper threshold (param1)
    public int? HoughMinRadius { get; set; }            // Minimum circle radius (px)
    public int? HoughMaxRadius { get; set; }            // Maximum circle radius (px)

    // Protótipo geral de forma.
    public ObjectShapeTemplate? ShapeTemplate { get; set; }
    /// <summary>
    /// Requires at least one exemplar; a non-null ShapeTemplate alone is not enough.
    /// </summary>
    [JsonIgnore] public bool HasShapeTemplate => ShapeTemplate is { HasExemplars: true };
    /// <summary>
    /// Exact, case-sensitive match on "custom".
    /// </summary>
    [JsonIgnore] public bool IsCustomContour => ExpectedShape == "custom";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Shows the target size unless the template is a custom contour. The parts count appears only
    /// in group mode, where IsGroup guarantees a non-null count.
    /// </summary>
    [JsonIgnore]
    public string SummaryText => !IsCustomContour
        ? $"{TargetWidthMm:F1} x {TargetHeightMm:F1} mm"
        : ShapeTemplate?.Exemplars?.Count is var count && ShapeTemplate is { IsGroup: true }
            ? $"Contorno personalizado ({count ?? 0} partes)"
            : "Contorno personalizado";
}

public readonly record struct TemplateSizeEvaluation(bool Passes, double Similarity, string Reason) {
    /// <summary>
    /// An unconfigured template always fails, with similarity 0.
    /// </summary>
    public static TemplateSizeEvaluation NotConfigured { get; } = new(false, 0, "Template sem critério de tamanho.");
}
