namespace DorleLix.Modules.Shared.Services.Camera;

/// <summary>
/// Optional values default to null, so an unreported score stays distinct from zero. Record
/// equality compares BoundingBox by reference, not point by point.
/// </summary>
public record TrackedObject(
      int? Id,
      int? UniqueId,
      Point2D Centroid,
      double? Angle,
      double? Area,
      IReadOnlyList<Point2D> BoundingBox,
      bool? TemplateMatch = null,
      double? TemplateSimilarity = null,
      bool? IsMoving = null,
      double? ShapeCircleScore = null,
      double? ShapeRectangleScore = null,
      double? ShapeTriangleScore = null,
      // Templates classify — the winning one (name, proportional score and the per-part worst angle)
      // and the reason a candidate was turned away, if one was.
      double? ShapeTemplateScore = null,
      double? ShapeTemplateSizeScore = null,
      double? ShapeTemplateFormScore = null,
      double? ShapeTemplateProportionScore = null,
      int? ShapeTemplateIndex = null,
      double? ShapeTemplateWorstAngleDeg = null,
      string? ShapeTemplateWorst = null,
      string? ShapeTemplateReject = null);
